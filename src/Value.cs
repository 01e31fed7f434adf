using System;

namespace RemoteDisplay
{
    class Value
    {
        int v;
        const int v_max = 65535;

        public Value(int val)
        {
            v = val;
        }

        public static Value operator +(Value v1, Value v2)
        {

            // The remainder is by 65536, so 65535 + 1 gives 0. Subtraction can leave a negative
            // result, which both views read in 16 bits.
            int i = (v1.v + v2.v) % (v_max + 1);
            return new Value(i);
        }

        public static Value operator -(Value v1, Value v2)
        {

            int i = (v1.v - v2.v) % (v_max + 1);
            return new Value(i);
        }

        /// <summary>
        /// Both views use only the low 16 bits: 65535 reads as -1 signed and 65535 unsigned.
        /// </summary>
        public int Signed { get { return (Int16)v; } }
        public int Unsigned { get { return (UInt16)v; } }

    }

}
