using System;
using System.Collections.Generic;
using System.IO;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// Files opened on the Disk, by handle: a handle is an index into the list of open files.
    /// </summary>
    public class File
    {
        private VM _vm;
        private Disk _disk;
        private List<Stream> files = new List<Stream>();

        public File(VM vm, Disk disk)
        {
            _vm = vm;
            _disk = disk;
        }
        /// <summary>
        /// Returns 0xFFFF when the Disk has no such file.
        /// </summary>
        public ushort open(string name)
        {
            Stream s = _disk.open(name);
            if (s == null) return 0xFFFF;
            int handle = files.IndexOf(null);
            if (handle < 0) {
                handle = files.Count;
                files.Add(s);
            } else {
                files[handle] = s;
            }
            return (ushort)handle;
        }
        /// <summary>
        /// Reads up to count bytes into data memory, byte by byte from buffer on, and returns how
        /// many were read.
        /// </summary>
        public ushort read(int handle, ushort buffer, int count)
        {
            byte[] data = new byte[count];
            int n = files[handle].Read(data, 0, count);
            for (int i = 0; i < n; i++) {
                _vm.WriteByte((uint)(buffer + i), data[i]);
            }
            return (ushort)n;
        }
        public void close(int handle)
        {
            files[handle].Dispose();
            files[handle] = null;
        }
        public void closeAll()
        {
            foreach (Stream s in files) {
                if (s != null) s.Dispose();
            }
            files.Clear();
        }
    }
}
