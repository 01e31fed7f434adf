using System;
using System.IO;

namespace RemoteDisplay
{
    /// <summary>
    /// The header of an app file: three little-endian 16-bit words.
    /// </summary>
    public class FileHeader
    {
        public UInt16 CodeSize { get; set; }
        public UInt16 MemSize { get; set; }
        public UInt16 StackSize { get; set; }
    }

    /// <summary>
    /// Reads an app file from the Disk: the header, then CodeSize bytes of code for the VM.
    /// </summary>
    public class FileReader
    {
        public void LoadFile(string name, VM vm)
        {
            using (BinaryReader data = new BinaryReader(vm.PMMC.Disk.open(name)))
            {
                FileHeader header = new FileHeader();
                header.CodeSize = data.ReadUInt16();
                header.MemSize = data.ReadUInt16();
                header.StackSize = data.ReadUInt16();
                vm.Load(header, data);
            }
        }
    }
}
