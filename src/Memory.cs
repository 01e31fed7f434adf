/*
 * Models separate program and data memories, each a 14400-byte array, and picks one by bit 15 of
 * the address: with that bit clear the access goes to data memory, and with it set the access goes
 * to program memory. Each public read or write checks IsDataAddress and hands the access to a
 * private helper. Program writes throw, so program contents can only be filled through the array
 * returned by ProgramMemory. Words are stored low byte first.
 */
using System;

namespace RemoteDisplay
{
    class Memory
    {
        byte[] programMem;
        byte[] dataMem;

        public Memory()
        {
            programMem = new byte[14400]; // Up to 7200 program memory words
            dataMem = new byte[14400]; // Up to 7200 data memory words

        }

        public int ProgramLength {  get { return programMem.Length; } }
        /// <summary>
        /// Counts 16-bit words, so 14400 bytes gives 7200, while ProgramLength counts bytes.
        /// </summary>
        public int DataLength { get { return dataMem.Length/2; } }

        public byte[] ProgramMemory { get { return programMem; } }

        bool IsDataAddress(uint addr)
        {

            // Example: 0x0010 is a data address and 0x8010 a program address.
            return (addr & 0x8000) == 0;
        }

        /* Private Methods for access of 15-bit aligned memory */

        private UInt16 ReadUShortProgram(UInt32 addr)
        {
            UInt32 adr = addr & 0x7fff; // 15-bit alignment mask
            // Program word reads index by byte: address 0x8004 masks to 4 and reads bytes 4 and 5.
            int lo = programMem[adr];
            int hi = programMem[adr+1];
            return (UInt16)((hi << 8) | lo);
        }

        private UInt16 ReadUShortData(UInt32 addr)
        {
            UInt32 adr = addr & 0x7fff; // 15-bit alignment mask
            // Data word reads index by word: address 3 reads bytes 6 and 7, and addresses from
            // 7200 up fall outside the array.
            int lo = dataMem[2 * adr];
            int hi = dataMem[2 * adr + 1];
            return (UInt16)((hi << 8) | lo);
        }

        private byte ReadByteProgram(UInt32 addr)
        {
            UInt32 adr = addr & 0x7fff; // 15-bit alignment mask
            // Byte reads in either memory index the array by the masked address itself.
            return programMem[adr];
        }

        private byte ReadByteData(UInt32 addr)
        {
            UInt32 adr = addr & 0x7fff; // 15-bit alignment mask
            return dataMem[adr];
        }


        private void WriteUShortProgram(UInt32 addr, UInt16 v)
        {
             throw new ArgumentOutOfRangeException("Can't write to program memory");       
        }

        private void WriteByteProgram(UInt32 ptr, byte v)
        {
            throw new ArgumentOutOfRangeException("Can't write to program memory");
        }


        private void WriteUShortData(UInt32 addr, UInt16 v)
        {
            // Low byte first, in the same order that ReadUShortData reads it back.
            dataMem[2 * addr] = (byte)(v & 0xff);
            dataMem[2 * addr + 1] = (byte)(v >> 8);
        }

        private void WriteByteData(UInt32 addr, byte v)
        {
            dataMem[addr] = v;
        }

        public UInt16 ReadUShort(UInt32 addr)
        {

            if (IsDataAddress(addr))
            {
                return ReadUShortData(addr);
            }
            else
                return ReadUShortProgram(addr);
        }

        public void WriteUShort(UInt32 ptr, UInt16 v)
        {

            if (IsDataAddress(ptr))
            {
                WriteUShortData(ptr, v);
            }
            else
                WriteUShortProgram(ptr, v);
        }

        public byte ReadByte(UInt32 addr)
        {

            if (IsDataAddress(addr))
            {
                return ReadByteData(addr);
            }
            else
                return ReadByteProgram(addr);
        }

        public void WriteByte(UInt32 ptr, byte v)
        {

            if (IsDataAddress(ptr))
            {
                WriteByteData(ptr, v);
            }
            else
                WriteByteProgram(ptr, v);
        }
    }
}
