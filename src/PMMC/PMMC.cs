/*
 * Builds the device's parts around one VM and routes each device call from an app to the part that
 * serves it. Disk and Gfx are made before File and Text, which each take one of them, while Com,
 * SystemCalls and File also get the VM. handleCall takes the call address less 0xF000 as the
 * device number and reads the arguments from args by position.
 */
using System;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// The device's parts, and the calls that an app makes to them: device n is called at 0xF000 + n.
    /// </summary>
    public class PMMC
    {
        private VM _vm;

        public PMMC(VM vm)
        {
            _vm = vm;
            Com = new Com(vm);
            Disk = new Disk();
            Gfx = new Gfx();
            Text = new Text(Gfx);
            Timers = new Timers();
            system = new SystemCalls(vm);
            File = new File(vm, Disk);
        }
        public Com Com { get; private set; }
        public Disk Disk { get; private set; }
        public Gfx Gfx { get; private set; }
        public Text Text { get; private set; }
        public Timers Timers { get; private set; }
        public SystemCalls system { get; private set; }
        public File File { get; private set; }

        /// <summary>
        /// args are in the order the app pushed them. The result is pushed for the app; calls
        /// that give nothing return 0.
        /// </summary>
        public ushort handleCall(ushort address, ushort[] args)
        {
            // For example, address 0xF021 gives 0x21, the toDisplay call. An address below 0xF000
            // gives a negative number, which matches no case and reaches the throw.
            switch (address - 0xF000)
            {
                case 0x00: return system.random();
                case 0x01: return _vm.GetRegister(args[0]);
                case 0x02: _vm.SetRegister(args[0], args[1]); break;
                case 0x03: return _vm.Alloc(args[0]);
                case 0x04: _vm.Free(args[0]); break;
                case 0x10: Gfx.ScreenMode(args[0]); break;
                case 0x11: Gfx.Cls(); break;
                // The string is read by VM.ReadString from the word in args[0].
                case 0x20: Text.print(_vm.ReadString(args[0])); break;
                case 0x21: Text.toDisplay(); break;
                case 0x30: Timers.setTimer(args[0], args[1], args[2]); break;
                case 0x40: Com.Init(args[0], args[1], args[2]); break;
                case 0x41: return Com.serin();
                case 0x42: Com.serout(args[0]); break;
                case 0x43: Com.Close(); break;
                case 0x44: return Com.Count();
                case 0x45: Com.SetBaud(args[0]); break;
                case 0x50: return File.open(_vm.ReadString(args[0]));
                // The arguments are the handle, the data-memory buffer and the byte count, in that
                // order; the result is how many bytes were read.
                case 0x51: return File.read(args[0], args[1], args[2]);
                case 0x52: File.close(args[0]); break;
                default:
                    throw new InvalidOperationException(String.Format("Unknown device call: 0x{0:X}", address));
            }
            return 0;
        }
    }
}
