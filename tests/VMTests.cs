/*
 * Checks the interpreter with hand-assembled apps; opcodes without a name in App appear as bare
 * numbers, with the operation written beside them.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static RemoteDisplay.Tests.App;

namespace RemoteDisplay.Tests
{
    public class VMTests
    {
        [Fact]
        public void RunsArithmeticComparisonsJumpsCallsAndBlockCopy()
        {
            var app = new App()
                .Op(PUSHAG, 0, PUSHC, 7, PUSHC, 10, 13, ASSIGN, DROP)               // g0 = 7 - 10
                .Op(PUSHAG, 1, PUSHC, 6, PUSHC, 7, 14, ASSIGN, DROP)                // g1 = 6 * 7
                .Op(PUSHAG, 2, PUSHC, 0, PUSHC, 7, 13, PUSHC, 2, 15, ASSIGN, DROP)  // g2 = -7 / 2
                .Op(PUSHAG, 3, PUSHC, 7, PUSHC, 3, 16, ASSIGN, DROP)                // g3 = 7 % 3
                .Op(PUSHAG, 4, PUSHG, 0, PUSHC, 1, 8, ASSIGN, DROP)                 // g4 = -3 < 1
                .Op(PUSHAG, 5, PUSHC, 1, PUSHC, 4, 19, PUSHC, 1, 4, ASSIGN, DROP)   // g5 = 1 << 4 | 1
                .Op(PUSHAG, 6).W(PUSHCW, "f").Op(PUSHC, 9, PUSHC, 4, CALL, 2, ASSIGN, DROP)
                .Op(PUSHAG, 8, PUSHC, 5, ASSIGN, DROP)                              // g8 = 5
                .Label("loop").Op(PUSHAG, 7, PUSHG, 7, PUSHG, 8, 12, ASSIGN, DROP)  // g7 += g8
                .Op(PUSHAG, 8, 30).W(JTRUE, "loop")                                 // while (--g8)
                .Op(PUSHAG, 10).W(PUSHCW, "@table").Op(PUSHC, 2, 100, 0)            // g10, g11 = table
                .W(JUMP, "end")
                .Op(PUSHAG, 9, PUSHC, 1, ASSIGN, DROP)                              // jumped over
                .Label("f").Op(68, 1, 116, 0, 164, 1, 164, 0, 13, ASSIGN, DROP)     // local = a - b
                .Op(132, 0, PUSHC, 2, 14, RETURN)                                   // return local * 2
                .Label("table").Op(0x34, 0x12, 0x78, 0x56)
                .Label("end").Op(END);
            var vm = Run(app);
            // 7 - 10 = -3 wraps to 0xFFFD; -7 / 2 gives -3 as well, so division truncates toward
            // zero; g4 = 1 shows a signed comparison, since unsigned 0xFFFD < 1 is false; f(9, 4)
            // = (9 - 4) * 2 = 10; the loop adds 5 + 4 + 3 + 2 + 1 = 15 and ends with g8 at 0; g9
            // stays 0 because it was jumped over; the table's little-endian bytes give 0x1234 and
            // 0x5678.
            Assert.Equal(new ushort[] { 0xFFFD, 42, 0xFFFD, 1, 1, 17, 10, 15, 0, 0, 0x1234, 0x5678 },
                new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }.Select(g => vm.ReadShortU((uint)g)));
        }

        [Fact]
        public void ValueWrapsAt65536()
        {
            // Adding 1 to 65535 wraps to 0 rather than reaching 65536.
            Assert.Equal(0, (new Value(65535) + new Value(1)).Unsigned);
            Assert.Equal(65535, (new Value(65535) - new Value(0)).Unsigned);
        }

        [Fact]
        public void StopsOnDivisionByZero()
        {
            // Dividing by 0 must stop the VM before g0 = 2 runs; otherwise JUMP 0 loops forever
            // and WaitForStop fails.
            var vm = Run(new App().Op(PUSHAG, 0, PUSHC, 1, ASSIGN, DROP, PUSHC, 1, PUSHC, 0, 15)
                .Op(PUSHAG, 0, PUSHC, 2, ASSIGN, DROP).W(JUMP, 0));
            Assert.Equal(1, vm.ReadShortU(0));
        }

        [Fact]
        public void PushAC6SwitchesToTheFlashApp()
        {
            // FLASH.BIN sets g1 = 2 and OTHER.BIN sets g0 = 1; both set, with appName back at
            // FLASH.BIN, shows that OTHER.BIN ran first and that the 100, 6 pair handed over to
            // the flash app instead of reaching JUMP 0.
            Folder(new App().Op(PUSHAG, 1, PUSHC, 2, ASSIGN, DROP, END));
            File.WriteAllBytes("OTHER.BIN", new App().Op(PUSHAG, 0, PUSHC, 1, ASSIGN, DROP, 100, 6).W(JUMP, 0).Bytes());
            var vm = Run(v => v.PMMC.Disk.appName = "OTHER.BIN");
            Assert.Equal(1, vm.ReadShortU(0));
            Assert.Equal(2, vm.ReadShortU(1));
            Assert.Equal("FLASH.BIN", vm.PMMC.Disk.appName);
        }

        [Fact]
        public void DebugPrintsTraceLines()
        {
            Folder(new App().Dev(0x00).Op(DROP, END));
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is restored in finally, so a failing run cannot leave other tests
            // writing to this StringWriter.
            Console.SetOut(output);
            try {
                Run(vm => vm.Debug = true);
            } finally {
                Console.SetOut(console);
            }
            // The trace prints the code offset, the opcode in hex (88 is 58) and its name, then
            // the operand bytes low first: 0xF000 shows as 0 F0.
            Assert.Contains("58:PUSHC.W  0 F0", output.ToString());
            Assert.Contains("24:CALL  0", output.ToString());
            Assert.Contains("PMMC ", output.ToString());
        }
    }
}
