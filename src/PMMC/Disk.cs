using System;
using System.IO;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// The disk is the folder the program runs in. appName names the app that autoLoad runs.
    /// </summary>
    public class Disk
    {
        public const string FLASH_APP = "FLASH.BIN";
        public string appName = FLASH_APP;

        public bool appExists()
        {
            return System.IO.File.Exists(appName);
        }
        public void useFlashApp()
        {
            appName = FLASH_APP;
        }
        /// <summary>
        /// Returns null when the disk has no such file.
        /// </summary>
        public Stream open(string name)
        {
            return System.IO.File.Exists(name) ? System.IO.File.OpenRead(name) : null;
        }
    }
}
