using System;

namespace RemoteDisplay.PMMC
{
    /// <summary>
    /// Eight one-shot timers. A timer that counts down to 0 stops and raises its interrupt, which
    /// VM.Run dispatches to the timer's handler.
    /// </summary>
    public class Timers
    {
        private int[] remaining = new int[8];
        private ushort[] callbacks = new ushort[8];
        private bool[] interrupts = new bool[8];

        /// <summary>
        /// Arms timer t to run handler after ms milliseconds; ms 0 disarms it.
        /// </summary>
        public void setTimer(int t, int ms, ushort handler)
        {
            remaining[t] = ms;
            callbacks[t] = handler;
        }
        public void countDownAllTimers(int ms)
        {
            for (int i = 0; i < remaining.Length; i++) {
                if (remaining[i] > 0) {
                    remaining[i] -= ms;
                    if (remaining[i] <= 0) {
                        remaining[i] = 0;
                        interrupts[i] = true;
                    }
                }
            }
        }
        public bool checkInterrupt(int i)
        {
            return interrupts[i];
        }
        public void clearInterrupt(int i)
        {
            interrupts[i] = false;
        }
        public ushort getCallback(int i)
        {
            return callbacks[i];
        }
        public void reset()
        {
            Array.Clear(remaining, 0, remaining.Length);
            Array.Clear(interrupts, 0, interrupts.Length);
        }
    }
}
