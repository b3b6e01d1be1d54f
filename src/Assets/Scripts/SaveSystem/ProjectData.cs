using System;

namespace SaveSystem
{
    // What a project's project_config.json holds.
    [Serializable]
    public class ProjectData
    {
        public string projectSrc;
        /// <summary>
        /// The master's screen lists projects by this name; devices report projectSrc.
        /// </summary>
        public string projectName;
    }
}
