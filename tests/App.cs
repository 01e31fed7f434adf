using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteDisplay.Tests
{
    /// <summary>
    /// Builds an app file from opcodes, and runs apps in a VM in a folder of their own.
    /// </summary>
    class App
    {
        public const int PUSHC = 84, PUSHCW = 88, CALL = 36, DROP = 22, ASSIGN = 1, RETURN = 10, JUMP = 216,
            JFALSE = 232, JTRUE = 248, PUSHAG = 180, PUSHG = 196, END = 0xFF;
        private List<byte> code = new List<byte>();
        private Dictionary<string, int> labels = new Dictionary<string, int>();
        private List<KeyValuePair<int, string>> fixups = new List<KeyValuePair<int, string>>();

        public App Op(params int[] bytes)
        {
            foreach (int b in bytes) code.Add((byte)b);
            return this;
        }
        /// <summary>
        /// An opcode with a word operand: a number, a label's code offset, or with "@" before the
        /// label, its address in program memory.
        /// </summary>
        public App W(int op, object word)
        {
            code.Add((byte)op);
            if (word is string) fixups.Add(new KeyValuePair<int, string>(code.Count, (string)word));
            int w = word is string ? 0 : Convert.ToInt32(word);
            return Op(w & 0xFF, w >> 8);
        }
        public App Label(string name)
        {
            labels[name] = code.Count;
            return this;
        }
        public App Str(string label, string text)
        {
            Label(label);
            foreach (char c in text) code.Add((byte)c);
            return Op(0);
        }
        /// <summary>
        /// Calls device n with the arguments pushed in order; its result stays on the stack.
        /// </summary>
        public App Dev(int n, params object[] args)
        {
            W(PUSHCW, 0xF000 + n);
            foreach (object a in args) W(PUSHCW, a);
            return Op(CALL, args.Length);
        }
        /// <summary>
        /// Global g = device n's result.
        /// </summary>
        public App Set(int g, int n, params object[] args)
        {
            Op(PUSHAG, g);
            Dev(n, args);
            return Op(ASSIGN, DROP);
        }
        public byte[] Bytes()
        {
            byte[] b = code.ToArray();
            foreach (var f in fixups) {
                int v = labels[f.Value.TrimStart('@')] | (f.Value.StartsWith("@") ? 0x8000 : 0);
                b[f.Key] = (byte)v;
                b[f.Key + 1] = (byte)(v >> 8);
            }
            var header = new byte[] { (byte)b.Length, (byte)(b.Length >> 8), 16, 0, 0, 2 };
            var file = new byte[header.Length + b.Length];
            header.CopyTo(file, 0);
            b.CopyTo(file, header.Length);
            return file;
        }

        /// <summary>
        /// A new folder, made the current one, with the app as FLASH.BIN.
        /// </summary>
        public static string Folder(App flash)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            if (flash != null) File.WriteAllBytes("FLASH.BIN", flash.Bytes());
            return folder;
        }
        /// <summary>
        /// Starts a VM in the current folder and waits until it stops.
        /// </summary>
        public static VM Run(Action<VM> setUp = null, int timeoutMs = 3000)
        {
            var vm = new VM();
            if (setUp != null) setUp(vm);
            vm.Start();
            WaitForStop(vm, timeoutMs);
            return vm;
        }
        public static void WaitForStop(VM vm, int timeoutMs)
        {
            Thread.Sleep(100);
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (vm.isRunning() && DateTime.Now < until) Thread.Sleep(10);
            Assert.False(vm.isRunning(), "the VM did not stop");
        }
        public static VM Run(App flash)
        {
            Folder(flash);
            return Run();
        }
    }
}
