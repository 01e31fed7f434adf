using System;
using System.IO.Ports;

namespace RemoteDisplay
{
    /// <summary>
    /// A thin wrapper of SerialPort. A wrapper with no port name opens nothing: it reads as if no
    /// byte were waiting and drops what is written.
    /// </summary>
    public class COMPortWrapper
    {
        private string name;
        private SerialPort port;

        public COMPortWrapper(string name)
        {
            this.name = name;
            port = new SerialPort();
            if (name != "") port.PortName = name;
        }
        public string getName()
        {
            return name;
        }
        public void setBaud(int baud)
        {
            port.BaudRate = baud;
        }
        /// <summary>
        /// Does nothing when the port is already open.
        /// </summary>
        public void Open()
        {
            if (name != "" && !port.IsOpen) port.Open();
        }
        /// <summary>
        /// Returns the next byte, or 0xFFFE when none is waiting and wait is false.
        /// </summary>
        public int readByte(bool wait)
        {
            if (!port.IsOpen || (!wait && port.BytesToRead == 0)) return 0xFFFE;
            return port.ReadByte();
        }
        public void writeByte(byte b)
        {
            if (port.IsOpen) port.Write(new byte[] { b }, 0, 1);
        }
        public void Close()
        {
            port.Close();
        }
        public int getBytesToRead()
        {
            return port.IsOpen ? port.BytesToRead : 0;
        }
    }
}
