using System;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// The system part: a pseudo-random generator whose 32-bit state is registers 32 (low word)
    /// and 33 (high word).
    /// </summary>
    public class SystemCalls
    {
        private VM _vm;

        public SystemCalls(VM vm)
        {
            _vm = vm;
        }
        public void reset()
        {
            setState((uint)Environment.TickCount);
        }
        /// <summary>
        /// A linear congruential step; the high word of the new state is the result.
        /// </summary>
        public ushort random()
        {
            uint state = (uint)(_vm.GetRegister(VM.RANDOM_HI) << 16 | _vm.GetRegister(VM.RANDOM_LO));
            state = state * 1103515245 + 12345;
            setState(state);
            return (ushort)(state >> 16);
        }
        private void setState(uint state)
        {
            _vm.SetRegister(VM.RANDOM_LO, (ushort)state);
            _vm.SetRegister(VM.RANDOM_HI, (ushort)(state >> 16));
        }
    }
}
