/*
 * Connects the VM to a serial port held in a COMPortWrapper, which starts with an empty name until
 * setPort swaps in another. Init marks the link active and opens the port, and Close closes it and
 * clears the flag. While inactive, serin returns 0xFFFE and serout does nothing. While active,
 * both call Open before each transfer.
 */
using System;
using System.IO.Ports;

namespace RemoteDisplay.PMMC
{
    public class Com
    {
        private VM _vm;
        private int portIndex;
        private bool active;
        private COMPortWrapper port;

        public Com(VM vm)
        {
            _vm = vm;
            portIndex = 0;
            // A port with an empty name is in place until setPort replaces it, so the other
            // methods never see a null port.
            port = new COMPortWrapper("");
            active = false;
        }
        public string getComName()
        {
            return port.getName();
        }
        public void setPort(COMPortWrapper port)
        {
            this.port = port;
        }
        /// <summary>
        /// Maps a rate index from 0 to 19 to a baud rate; for example, index 6 gives 9600 and index
        /// 13 gives 115200. Any other index leaves baud at 0, so the port's current rate is kept.
        /// </summary>
        public void SetBaud(int rate)
        {
            int baud=0;
            switch(rate) {
                case 0: baud = 110;break;
                case 1: baud = 300;break;
                case 2: baud = 600;break;
                case 3: baud = 1200;break;
                case 4: baud = 2400;break;
                case 5: baud = 4800;break;
                case 6: baud = 9600;break;
                case 7: baud = 14400;break;
                case 8: baud = 19200;break;
                case 9: baud = 31250;break;
                case 10: baud = 38400;break;
                case 11: baud = 56000;break;
                case 12: baud = 57600;break;
                case 13: baud = 115200;break;
                case 14: baud = 128000;break;
                case 15: baud = 256000;break;
                case 16: baud = 300000;break;
                case 17: baud = 375000;break;
                case 18: baud = 500000;break;
                case 19: baud = 600000;break;
            }
            if(baud >0) {
                port.setBaud(baud);
            }
        }
        /// <summary>
        /// Returns 0xFFFE while the link is inactive. Otherwise it opens the port again and returns
        /// the byte read, widened to ushort.
        /// </summary>
        public ushort serin()
        {
            ushort val = 0xFFFE;
            if(active) {
                port.Open();
                val = (ushort)port.readByte(false);
            }
            return val;
        }
        public void serout(ushort b)
        {
            // Nothing is sent until Init has run; only the low byte of b is written.
            if(active)        {
                port.Open();
                port.writeByte((byte)b);
            }
        }
        /// <summary>
        /// The buffer, size and qualifier arguments are not used, so this overload does the same as
        /// Init().
        /// </summary>
        public void Init(ushort buffer,ushort bufsize,ushort qualifier)
        { 
            active = true;
            port.Open();
        }
        public void Init()
        { 
            active = true;
            port.Open();
        }    
        /// <summary>
        /// Clearing active makes later serin calls return 0xFFFE and serout calls do nothing until
        /// Init runs again.
        /// </summary>
        public void Close()
        {
            port.Close();
            active = false;
        }
        /// <summary>
        /// The count of waiting bytes is truncated to 16 bits.
        /// </summary>
        public UInt16 Count()
        {
            return (UInt16)port.getBytesToRead();
        }

    }
}
