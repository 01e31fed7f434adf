/*
 * Drives Form1 with no port in a chosen folder, pumping the message loop by hand so the refresh
 * timer and the paint handler run inside the test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RemoteDisplay.Tests
{
    public class FormTests
    {
        /// <summary>
        /// The repository's stubs/disk folder.
        /// </summary>
        internal static string StubDisk()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "disk");
        }

        internal static void Pump(int ms)
        {
            // Application.DoEvents every 10 ms handles timer ticks and paints until ms
            // milliseconds have passed.
            var until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until) {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void ShowsWhatTheFlashAppPrintsAndStopsTheVMWhenClosed()
        {
            // The stubs disk folder supplies the FLASH.BIN that Form1 runs when no port is named.
            Directory.SetCurrentDirectory(StubDisk());
            var form = new Form1(null);
            form.Show();
            Pump(1500);
            // The picture box is the one control Form1's designer code adds.
            Control screen = form.Controls[0];
            var shown = new Bitmap(screen.Width, screen.Height);
            screen.DrawToBitmap(shown, new Rectangle(Point.Empty, shown.Size));
            // Only the top 50 rows are counted, where text printed from cursor row 0 lands; 50 to
            // 5000 bright pixels means text, not a blank or a wholly lit area.
            int lit = 0;
            for (int x = 0; x < shown.Width; x++)
                for (int y = 0; y < 50; y++)
                    if (shown.GetPixel(x, y).GetBrightness() > 0.5) lit++;
            Assert.InRange(lit, 50, 5000);
            Assert.True(form.vm.isRunning());
            form.Close();
            // Close raises FormClosed, which calls vm.Stop, and the VM must stop within 1000 ms.
            App.WaitForStop(form.vm, 1000);
        }

        [Fact]
        public void WithoutAFlashAppTheWindowOpensAndTheVMStops()
        {
            // An empty folder has no FLASH.BIN, so the VM is expected to stop by itself while the
            // window stays visible.
            App.Folder(null);
            using (var form = new Form1(null)) {
                form.Show();
                Pump(200);
                Assert.True(form.Visible);
                App.WaitForStop(form.vm, 1000);
            }
        }
    }
}
