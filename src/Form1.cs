/*
 * Builds the window and starts the VM; with a port name it first asks the device on that line for
 * its version, for at most two seconds, and switches the Disk to the matching package. Painting
 * copies the Gfx bitmap under the same lock that ScreenMode, Cls and Text.print take, so the
 * bitmap is never replaced or drawn on mid-copy. The 50 ms timer only invalidates the picture box,
 * and closing the window stops the VM.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RemoteDisplay
{
    /// <summary>
    /// The main window: it shows the PMMC screen while the VM runs the app. The program's one
    /// argument names the serial port; with it, the device's version picks the app package.
    /// </summary>
    public partial class Form1 : Form
    {
        internal VM vm;

        /// <summary>
        /// With no argument, FirstOrDefault gives null, and the constructor skips the version
        /// check, so appName keeps FLASH.BIN.
        /// </summary>
        public Form1() : this(Environment.GetCommandLineArgs().Skip(1).FirstOrDefault())
        {
        }

        internal Form1(string portName)
        {
            InitializeComponent();
            vm = new VM();
            if (portName != null) {
                vm.PMMC.Com.setPort(new COMPortWrapper(portName));
                Text += " - " + vm.PMMC.Com.getComName();
                CheckVersion check = new CheckVersion(vm);
                check.sendRequest();
                // Polls every 20 ms inside the constructor, so the window appears only after an
                // answer or after the 2000 ms run out.
                Stopwatch sw = Stopwatch.StartNew();
                while (!check.foundVersion && sw.ElapsedMilliseconds < 2000) {
                    Thread.Sleep(20);
                    check.lookForResponse();
                }
                if (check.foundVersion) {
                    // usePackage returns false before it touches appName, so a missing package
                    // leaves FLASH.BIN in place and only the title says so.
                    check.packageNotFound = !vm.PMMC.Disk.usePackage(check.getPackageName());
                    Text += " - " + check.getPackageName() + (check.packageNotFound ? " (not found)" : "");
                }
            }
            // Start comes last, so it sees whatever appName usePackage has set.
            vm.Start();
        }

        private void screen_Paint(object sender, PaintEventArgs e)
        {
            lock (vm.PMMC.Gfx) {
                e.Graphics.DrawImage(vm.PMMC.Gfx.Screen, 0, 0);
            }
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            screen.Invalidate();
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            vm.Stop();
        }
    }
}
