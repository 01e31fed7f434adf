using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// The disk is the folder the program runs in, and the files of the package in use, a tar
    /// archive in that folder. appName names the app that autoLoad runs.
    /// </summary>
    public class Disk
    {
        public const string FLASH_APP = "FLASH.BIN";
        public string appName = FLASH_APP;
        private List<VirtualFSPath> packaged = new List<VirtualFSPath>();

        public bool appExists()
        {
            return find(appName) != null || System.IO.File.Exists(appName);
        }
        public void useFlashApp()
        {
            appName = FLASH_APP;
        }
        /// <summary>
        /// Reads the package's member headers, and points appName at its APP.BIN. Returns false
        /// when there is no such package.
        /// </summary>
        public bool usePackage(string name)
        {
            if (!System.IO.File.Exists(name)) return false;
            packaged.Clear();
            using (FileStream tar = System.IO.File.OpenRead(name)) {
                byte[] header = new byte[512];
                while (tar.Read(header, 0, 512) == 512 && header[0] != 0) {
                    long size = Convert.ToInt64(Encoding.ASCII.GetString(header, 124, 12).Trim('\0', ' '), 8);
                    VirtualFSPath path = new VirtualFSPath();
                    path.setVirtualPath(Encoding.ASCII.GetString(header, 0, 100).TrimEnd('\0'));
                    path.setRealPath(name);
                    path.setPackageRegion((ulong)tar.Position, (ulong)size);
                    packaged.Add(path);
                    tar.Seek((size + 511) / 512 * 512, SeekOrigin.Current);
                }
            }
            appName = "APP.BIN";
            return true;
        }
        /// <summary>
        /// Opens a file of the package, else of the folder. Returns null when the disk has no
        /// such file.
        /// </summary>
        public Stream open(string name)
        {
            VirtualFSPath path = find(name);
            if (path == null) {
                return System.IO.File.Exists(name) ? System.IO.File.OpenRead(name) : null;
            }
            byte[] data = new byte[path.getSize()];
            using (FileStream package = System.IO.File.OpenRead(path.getRealPath())) {
                package.Seek((long)path.getOffset(), SeekOrigin.Begin);
                package.Read(data, 0, data.Length);
            }
            return new MemoryStream(data);
        }
        private VirtualFSPath find(string name)
        {
            return packaged.Find(p => p.getVirtualPath() == p.regularPath(name));
        }
    }
}
