/*
 * Holds one memory region as a start address and a size.
 */
using System;

namespace RemoteDisplay
{

    public class MemChunk
    {
        public MemChunk(UInt32 start, UInt32 size) { Start = start; Size = size; }
        public UInt32 Start { get; set; }
        public UInt32 Size { get; set; }
    }

}
