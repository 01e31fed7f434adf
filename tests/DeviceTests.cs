/*
 * Each test assembles a small app with App, runs it as FLASH.BIN in a fresh temporary folder, and
 * checks the screen, the globals or data memory left behind. ReadShortU takes a global's index.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;
using static RemoteDisplay.Tests.App;

namespace RemoteDisplay.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Black is the colour Cls clears to, so any other pixel means something was drawn.
        /// </summary>
        static bool AnyLit(Bitmap screen)
        {
            for (int x = 0; x < screen.Width; x++)
                for (int y = 0; y < screen.Height; y++)
                    if (screen.GetPixel(x, y).ToArgb() != Color.Black.ToArgb()) return true;
            return false;
        }

        [Fact]
        public void ScreenModeClearAndText()
        {
            // 9 is not one of ScreenMode's modes, so the 128 x 64 screen of mode 0 stays and the
            // printed text is still there to find.
            var vm = Run(new App().Dev(0x10, 0).Dev(0x10, 9).Dev(0x20, "@s").Op(END).Str("s", "Hello"));
            Assert.Equal(new Size(128, 64), vm.PMMC.Gfx.Screen.Size);
            Assert.True(AnyLit(vm.PMMC.Gfx.Screen));

            // Text printed before the 0x11 call and no lit pixel after it shows that call blanks
            // the whole 320 x 240 screen.
            vm = Run(new App().Dev(0x20, "@s").Dev(0x11).Op(END).Str("s", "Hello"));
            Assert.Equal(new Size(320, 240), vm.PMMC.Gfx.Screen.Size);
            Assert.False(AnyLit(vm.PMMC.Gfx.Screen));
        }

        [Fact]
        public void TimerHandlerRunsAfterItsTime()
        {
            // The handler returns to code that holds g2's address on the stack, and g2 = 7 then.
            var app = new App().Dev(0x30, 0, 500, "h").Dev(0x30, 1, 100, "h1").Dev(0x30, 1, 0, "h1")
                .Op(PUSHAG, 2).Label("wait").Op(PUSHG, 3).W(JFALSE, "wait").Op(PUSHC, 7, ASSIGN, END)
                .Label("h").Set(0, 0x01, VM.SYSTEM_TIMER_LO).Op(PUSHAG, 3, PUSHC, 1, ASSIGN, RETURN)
                .Label("h1").Op(PUSHAG, 1, PUSHC, 1, ASSIGN, END);
            // Timer 1 is set to 100 ms and then to 0, which disarms it, so its handler h1 never
            // runs and g1 stays 0; only timer 0's handler h runs, after 500 ms, setting g3 = 1 and
            // ending the wait loop.
            var watch = Stopwatch.StartNew();
            var vm = Run(app);
            Assert.InRange(watch.ElapsedMilliseconds, 500, 2000);
            // g0 holds the VM.SYSTEM_TIMER_LO register as h read it, which must already count at
            // least the 500 ms.
            Assert.InRange(vm.ReadShortU(0), 500, 1000);
            Assert.Equal(0, vm.ReadShortU(1));
            Assert.Equal(7, vm.ReadShortU(2));
        }

        [Fact]
        public void RandomWordsAndRegisters()
        {
            // g1 copies RANDOM_HI right after a random call, and random returns exactly the high
            // word of the new state, so g0 and g1 match; the 0x02 call stores 1234 in register 40
            // and the 0x01 call reads it back.
            var vm = Run(new App().Set(0, 0x00).Set(1, 0x01, VM.RANDOM_HI).Set(2, 0x00)
                .Dev(0x02, 40, 1234).Set(3, 0x01, 40).Op(END));
            Assert.Equal(vm.ReadShortU(1), vm.ReadShortU(0));
            Assert.NotEqual(vm.ReadShortU(0), vm.ReadShortU(2));
            Assert.Equal(1234, vm.ReadShortU(3));
        }

        [Fact]
        public void AllocTakesTheHeaderWordAndFreeGivesTheBlockBack()
        {
            // The heap is words 529 to 7199, past the 16 globals, the spare word and the 512 stack
            // words: 6671 words; each block takes one more for its header.
            var vm = Run(new App().Set(0, 0x03, 10).W(PUSHCW, 0xF004).Op(PUSHG, 0, CALL, 1, DROP)
                .Set(1, 0x03, 10).Set(2, 0x03, 6659).Op(END));
            Assert.Equal(vm.ReadShortU(0), vm.ReadShortU(1));
            // 6659 words plus a header make 6660, exactly the 6671 less g1's 11-word block, and
            // 530 is the word after the header at 529, the heap's first word.
            Assert.Equal(530, vm.ReadShortU(2));

            // All 6671 words leave no room for the header, and g1 still 0 shows the assignment
            // after the call never ran.
            vm = Run(new App().Set(0, 0x03, 6671).Op(PUSHAG, 1, PUSHC, 1, ASSIGN, END));
            Assert.Equal(0, vm.ReadShortU(1));
        }

        [Fact]
        public void OpensReadsAndClosesAFileInTheDiskFolder()
        {
            // The word 0xF051 is pushed as raw bytes 0x51, 0xF0 because Dev cannot take a global
            // as an argument; the call reads at most 10 bytes from the handle in g0 into memory
            // from address 100.
            Folder(new App().Set(0, 0x50, "@name").Op(PUSHAG, 1, PUSHCW, 0x51, 0xF0, PUSHG, 0, PUSHC, 100, PUSHC, 10)
                .Op(CALL, 3, ASSIGN, DROP).W(PUSHCW, 0xF052).Op(PUSHG, 0, CALL, 1, DROP)
                .Set(2, 0x50, "@none").Op(END).Str("name", "DATA.TXT").Str("none", "NONE.TXT"));
            // Written after Folder made this folder current, and with no package in use Disk.open
            // finds it there.
            File.WriteAllText("DATA.TXT", "hello");
            var vm = Run();
            // The open-file list starts empty, so the first handle is 0.
            Assert.Equal(0, vm.ReadShortU(0));
            Assert.Equal(5, vm.ReadShortU(1));
            Assert.Equal("hello", vm.ReadString(100));
            Assert.Equal(0xFFFF, vm.ReadShortU(2));
        }
    }
}
