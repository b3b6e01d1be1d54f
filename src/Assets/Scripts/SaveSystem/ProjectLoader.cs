/*
 * Lists the project folders under persistentDataPath/Projects as full paths, in no fixed order.
 * EnsurePathsInitialized must run first, since it sets the path, reading persistentDataPath again
 * on each call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SaveSystem
{
    public static class ProjectLoader
    {
        private static string _projectsPath;

        // Each project is a folder under Projects, holding its project_config.json.
        public static void EnsurePathsInitialized()
        {
            _projectsPath = Path.Combine(Application.persistentDataPath, "Projects");
            Directory.CreateDirectory(_projectsPath);
        }

        public static List<string> GetProjectDirectories()
        {
            return Directory.GetDirectories(_projectsPath).ToList();
        }
    }
}
