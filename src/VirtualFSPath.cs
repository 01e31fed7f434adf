/*
 * Describes one file in a virtual file system: its virtual path, its path on the host, and, once
 * setPackageRegion is called, its byte offset and size inside a package. Virtual paths pass
 * through regularPath before they are stored, so they are upper case with no trailing separator.
 */
using System;

namespace RemoteDisplay
{
    public class VirtualFSPath
    {
        private string virtualPath;
        private string realPath; // On the host system
        private UInt64 virtualOffset;
        private UInt64 virtualSize;
        private bool packaged;

        public VirtualFSPath() { packaged = false; }

        public string regularPath(string filename)
        {
            string path;
            try
            {
                // Example: "data/Maps/" becomes "DATA/MAPS", and only trailing separators are
                // removed. A null filename throws here, so the catch returns null.
                path = filename.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar).ToUpperInvariant();
            }
            catch (Exception)
            {
                path = filename;
            }
            return path;
        }

        public void setPackageRegion(UInt64 offset, UInt64 size)
        {
            virtualSize = size;
            virtualOffset = offset;
            // Until this runs, offset and size stay zero.
            packaged = true;
        }

        public UInt64 getSize() { return virtualSize;  }
        public UInt64 getOffset() { return virtualOffset; }
        public bool isPackaged() { return packaged; }

        public void setVirtualPath(string virtualPath)
        {
            this.virtualPath = regularPath(virtualPath);
        }

        public void setRealPath(string realPath)
        {
            this.realPath = realPath;
        }

        public string getFileName() { return System.IO.Path.GetFileName(virtualPath); }
        public string getVirtualPath() { return virtualPath; }
        public string getRealPath() { return realPath; }
    }
}
