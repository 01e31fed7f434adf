/*
 * Requests a version record from a device over the serial link in _vm.PMMC.Com and decodes the
 * reply. sendRequest opens the link, clears foundVersion and writes a framed request.
 * lookForResponse is then polled: it reads bytes until serin returns 0xFFFE, and each 0xF0 byte
 * restarts a 14-slot frame buffer. A full frame goes to parseResponse, which decodes the fields,
 * sends 0xF1 back and sets foundVersion. getPackageName builds a file name from those fields.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace RemoteDisplay
{
    class CheckVersion
    {
        VM _vm;

        public bool foundVersion = false;
        
        public int version_major;
        public int version_minor;
        public int revision;
        //[0-Failed, 1-SM50, 2-SDI, 3-SM90, 4-FLAMESTOP, 5-SM30]
        public int OEM; 

        char[] dataReceivedBuffer;
        /// <summary>
        /// Counts bytes since the last 0xF0 and keeps growing past 14 until the next 0xF0.
        /// </summary>
        int receiveIndex = 0;

        public bool packageNotFound = false;

        public CheckVersion(VM vm)
        {
            _vm = vm;
            dataReceivedBuffer = new char[14];
        }   
        
        public void parseResponds()
        { 

        }

        public void lookForResponse()
        {
            ushort data = _vm.PMMC.Com.serin();
            while (data != 0xFFFE)
            {
                if (data == 0xF0)//starting flag?
                {  //restart
                    receiveIndex = 0;
                }
                else
                {
                    if (receiveIndex < dataReceivedBuffer.Length)
                        dataReceivedBuffer[receiveIndex] = (char)data;
                    
                    receiveIndex++;
                    // Equality rather than >= means the parser runs once per frame, and extra
                    // bytes are ignored.
                    if (receiveIndex == dataReceivedBuffer.Length)
                        parseResponse();
                }
                data = _vm.PMMC.Com.serin();
            }
        }

        void parseResponse()
        {

            // Only frames whose third byte is 'A' and fourth is 0 are accepted; any other frame
            // leaves foundVersion false.
            if ((dataReceivedBuffer[2] == 'A') && (dataReceivedBuffer[3] == 0))
            {
                // Each field is two bytes, low byte first: bytes 0x02 then 0x01 give 258.
                version_major = dataReceivedBuffer[6] + (dataReceivedBuffer[7] << 8);
                version_minor = dataReceivedBuffer[8] + (dataReceivedBuffer[9] << 8);

                revision = dataReceivedBuffer[10] + (dataReceivedBuffer[11] << 8);
                OEM = dataReceivedBuffer[12] + (dataReceivedBuffer[13] << 8);

                // An OEM of 0 becomes 1, so getOEMName returns "SM50".
                OEM = OEM == 0 ? 1 : OEM;
                _vm.PMMC.Com.serout(0xF1);
                foundVersion = true;
            }          

        }

        public void sendRequest()
        {
            foundVersion = false;

            _vm.PMMC.Com.Init();
            byte[] request;
            
            /**create request**/
            request = new byte[6+1];

            request[0] = 0xF0;
            request[1] = 4;            
            request[2] = 0;//Command Type
            request[3] = 0x40;//Queue == 64;
            request[4] = 0x00;
            request[5] = 0x00;
            request[6] = 0x00;

            for (int i = 0; i < request.Length; i++)
                _vm.PMMC.Com.serout(request[i]);
        }

        public string getOEMName()
        {
            string[] textValues = { "SM50", "SDi", "SM90", "Flamestop", "SM30" };
            // Only OEM 1 to 5 maps to a name; 0, negatives or 6 and above give an empty string.
            if (OEM - 1 < textValues.Length && OEM > 0)
                return textValues[OEM - 1];
            return "";
        }

        public string getPackageName()
        {
            // For example, 2, 3 and 7 with OEM 3 give "pkg2_3_7_SM90.eap".
            return "pkg" + version_major + "_" + version_minor + "_" + revision + "_" + getOEMName()+ ".eap";
        }
    }
}
