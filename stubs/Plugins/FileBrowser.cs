// Stand-in for the Crosstales File Browser plug-in: the folder dialog answers the folder TELVOMEX_BROWSE names.
using System;
using System.IO;
using UnityEngine;

namespace Crosstales.FB
{
    public class FileBrowser
    {
        private static FileBrowser instance;

        public static FileBrowser Instance
        {
            get { return instance ?? (instance = new FileBrowser()); }
        }

        // Default: Application.persistentDataPath + "/results"; the folder is created if missing.
        public string OpenSingleFolder(string title = "", string directory = "")
        {
            string path = Environment.GetEnvironmentVariable("TELVOMEX_BROWSE");
            if (string.IsNullOrEmpty(path)) path = Application.persistentDataPath + "/results";
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
