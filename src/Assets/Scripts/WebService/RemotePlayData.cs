using System;

namespace WebService
{
    // The project a startProject order plays, and how.
    [Serializable]
    public class RemotePlayData
    {
        public string projectSrc;
        /// <summary>
        /// The master sends accessType "local" and quality "High", as MasterTests checks.
        /// </summary>
        public string accessType;
        public string quality;
        public bool multiplayerOn;
        public bool statisticsOn;
    }
}
