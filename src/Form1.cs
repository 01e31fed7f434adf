using System;
using System.Windows.Forms;

namespace RemoteDisplay
{
    /// <summary>
    /// The main window: it shows the PMMC screen while the VM runs the app.
    /// </summary>
    public partial class Form1 : Form
    {
        internal VM vm;

        public Form1()
        {
            InitializeComponent();
            vm = new VM();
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
