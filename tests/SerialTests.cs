/*
 * Runs Form1 and apps against a pseudo-terminal, so the serial code works with no hardware
 * attached. Each test first makes the stubs disk or a fresh temporary folder current, since Disk
 * resolves file names against the current directory. Line's Dispose kills the socat process, so
 * each pty is gone before the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static RemoteDisplay.Tests.App;

namespace RemoteDisplay.Tests
{
    /// <summary>
    /// Needs stubs/ptyline.so preloaded, as the README's test command does.
    /// </summary>
    public class SerialTests
    {
        /// <summary>
        /// A pty with socat on its far end, running the device stand-in or, with no version, a
        /// program that never answers.
        /// </summary>
        class Line : IDisposable
        {
            /// <summary>
            /// A random name in the temp folder, where socat creates the link to the pty.
            /// </summary>
            public string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            private Process socat;

            public Line(string version)
            {
                string stubs = System.IO.Path.GetDirectoryName(FormTests.StubDisk());
                // sleep 60 holds the far end open for a minute without writing, so the version
                // check runs out its two seconds; otherwise serial.sh gets the link path and the
                // version words.
                socat = Process.Start(new ProcessStartInfo(version == null ? "socat" : "sh", version == null
                    ? "PTY,link=" + Path + ",raw,echo=0 EXEC:\"sleep 60\""
                    : stubs + "/serial.sh " + Path + " " + version) { UseShellExecute = false });
                // Polls every 20 ms for up to 5 seconds, since the link appears only once socat is
                // running.
                var until = DateTime.Now.AddSeconds(5);
                while (!File.Exists(Path) && DateTime.Now < until) System.Threading.Thread.Sleep(20);
            }
            public void Dispose()
            {
                socat.Kill();
                socat.WaitForExit();
            }
        }

        /// <summary>
        /// Returns what stty prints for the pty's speed, that is, the baud rate the port left set.
        /// </summary>
        static string Stty(string path)
        {
            var stty = Process.Start(new ProcessStartInfo("stty", "-F " + path + " speed") { UseShellExecute = false, RedirectStandardOutput = true });
            stty.WaitForExit();
            return stty.StandardOutput.ReadToEnd().Trim();
        }

        [Fact]
        public void FindsTheVersionAndRunsThePackagedAppOverTheSerialLine()
        {
            // Version "2 1 7 1" leads to pkg2_1_7_SM50.eap in the stubs folder; the string at 200
            // shows that INFO.TXT was read from the package rather than the folder.
            Directory.SetCurrentDirectory(FormTests.StubDisk());
            using (var line = new Line("2 1 7 1"))
            using (var form = new Form1(line.Path)) {
                form.Show();
                FormTests.Pump(1500);
                Assert.Equal("RemoteDisplay - " + line.Path + " - pkg2_1_7_SM50.eap", form.Text);
                // << binds tighter than |, so 'O' is the low byte and 'K' the high one.
                Assert.Equal('O' | 'K' << 8, form.vm.ReadShortU(2));
                Assert.Equal("INFO.TXT from pkg2_1_7_SM50.eap", form.vm.ReadString(200));
            }
        }

        [Fact]
        public void RunsTheFlashAppWithoutAPackageOrAnAnswer()
        {
            Directory.SetCurrentDirectory(FormTests.StubDisk());
            // No package for 9 9 9 2 is in the folder, so the title says not found and appName
            // stays FLASH.BIN; both are settled in the constructor, without showing the form.
            using (var line = new Line("9 9 9 2"))
            using (var form = new Form1(line.Path)) {
                Assert.EndsWith(" - pkg9_9_9_SDi.eap (not found)", form.Text);
                Assert.Equal("FLASH.BIN", form.vm.PMMC.Disk.appName);
            }
            // With no answer, the title holds only the port name and the flash app runs.
            using (var line = new Line(null))
            using (var form = new Form1(line.Path)) {
                Assert.Equal("RemoteDisplay - " + line.Path, form.Text);
                Assert.Equal("FLASH.BIN", form.vm.PMMC.Disk.appName);
                FormTests.Pump(300);
                Assert.True(form.vm.isRunning());
            }
        }

        [Fact]
        public void ComCallsFromAnApp()
        {
            // The five globals follow the order of the Set calls: 0xFFFE is readByte's value when
            // no byte is waiting, 1 is what the 0x44 call returned once the wait loop saw it
            // nonzero, and 'A' is the byte 65 read back over the line.
            Folder(new App().Set(0, 0x41).Dev(0x40, 0, 0, 0).Set(1, 0x41).Dev(0x45, 8).Dev(0x45, 20)
                .Dev(0x42, 65).Label("wait").Dev(0x44).W(JFALSE, "wait").Set(2, 0x44).Set(3, 0x41)
                .Dev(0x43).Set(4, 0x41).Op(END));
            using (var line = new Line("2 1 7 1")) {
                // The port is set in setUp, before Start, as Form1 sets it before starting the VM.
                var vm = Run(v => v.PMMC.Com.setPort(new COMPortWrapper(line.Path)));
                Assert.Equal(new ushort[] { 0xFFFE, 0xFFFE, 1, 'A', 0xFFFE },
                    new[] { vm.ReadShortU(0), vm.ReadShortU(1), vm.ReadShortU(2), vm.ReadShortU(3), vm.ReadShortU(4) });
                // The baud rate the app set stays on the pty after the VM stops, so stty can read
                // 19200.
                Assert.Equal("19200", Stty(line.Path));
            }
        }
    }
}
