/*
 * Runs a 16-bit stack-machine program on its own thread: Load copies code into program memory, and
 * each fetch reads code through an address with bit 0x8000 set. Start launches VMMain, and Run
 * loops over instructions until _running is cleared. A PC in the 0xF000 range goes to
 * PMMC.handleCall instead of being decoded. Reset only sets a flag, so DoReset always runs on the
 * VM thread between instructions. After each instruction the loop pauses for the 20 ms timeslice
 * timer, updates the millisecond registers and may enter one timer interrupt through the same
 * frame layout that CALL builds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System;
using System.Text;
using System.Threading;
using System.Timers;
using RemoteDisplay.PMMC;
using System.Diagnostics.Contracts;
using OpCode = System.Int32;
using Register = System.UInt16;

namespace RemoteDisplay
{
    public class VM
    {
        private PMMC.PMMC _pmmc;
        private Memory _mem;
        // Registers
        private ushort[] registers;
        internal const ushort RANDOM_LO = 32;
        internal const ushort RANDOM_HI = 33;
        internal const ushort SYSTEM_TIMER_LO = 34;
        /// <summary>
        /// Registers 34 and 35 hold the milliseconds since the last reset, split into low and high
        /// 16-bit halves.
        /// </summary>
        internal const ushort SYSTEM_TIMER_HI = 35;
        // The argument count of an interrupt's frame, which has no function-address slot
        private const ushort ISR_NARGS = 0xFFFF;
        // Internal registers
        private ushort PC;      // Program counter
        /// <summary>
        /// SP is one past the top word: a push writes at SP and then adds one, so each stack word
        /// takes one address step.
        /// </summary>
        private ushort SP;      // Stack Pointer
        /// <summary>
        /// After CALL, FP points just above the saved argument count, so locals are at FP+n and
        /// FP-1 holds the count.
        /// </summary>
        private ushort FP;      // Frame pointer
        /// <summary>
        /// AP points at the last argument pushed before CALL, so argument n is read at AP-n and n =
        /// 0 is the last argument pushed.
        /// </summary>
        private ushort AP;      // Argument pointer
        /// <summary>
        /// Free heap chunks used by Alloc and Free; DoReset rebuilds the list as one chunk.
        /// </summary>
        private List<MemChunk> _freeList;
        /// <summary>
        /// Cleared by Stop or by an exception, which ends the while loop in Run at its next check.
        /// </summary>
        private bool _running;
        private Thread _vmThread;
        /// <summary>
        /// Set from any thread by Reset and checked by Run before and after each instruction.
        /// </summary>
        private bool _wantsReset;
        /// <summary>
        /// Maps opcode to mnemonic and operand-byte count for the Debug trace only;
        /// DoNextInstruction does not consult it.
        /// </summary>
        private Dictionary<int,OpInfo> _opcodes = new Dictionary<int, OpInfo> {
    { 0, new OpInfo ("ENDSUB",0)},
    { 1, new OpInfo ("ASSIGN",0)},
    { 2, new OpInfo ("PRINTLOCK",0)},
    { 3, new OpInfo ("DEREFW",0)},
    { 4, new OpInfo ("OR",0)},
    { 5, new OpInfo ("AND",0)},
    { 6, new OpInfo ("TEST_EQ",0)},
    { 7, new OpInfo ("TEST_NE",0)},
    { 8, new OpInfo ("TEST_LT",0)},
    { 9, new OpInfo ("GOSUB",0)},
    { 10, new OpInfo ("RETURN",0)},
    { 11, new OpInfo ("TEST_GE",0)},
    { 12, new OpInfo ("ADD",0)},
    { 13, new OpInfo ("SUB",0)},
    { 14, new OpInfo ("MUL",0)},
    { 15, new OpInfo ("DIV",0)},
    { 16, new OpInfo ("MOD",0)},
    { 17, new OpInfo ("NOT",0)},
    { 18, new OpInfo ("NEG",0)},
    { 19, new OpInfo ("L_SHIFT",0)},
    { 20, new OpInfo ("POSTINC",0)},
    { 21, new OpInfo ("POSTDEC",0)},
    { 22, new OpInfo ("DROP",0)},
    { 23, new OpInfo ("DEREF",0)},
    { 24, new OpInfo ("TEST_LE",0)},
    { 25, new OpInfo ("DUP",0)},
    { 26, new OpInfo ("TEST_GT",0)},
    { 27, new OpInfo ("INCVAL",0)},
    { 28, new OpInfo ("XOR",0)},
    { 29, new OpInfo ("PREINC",0)},
    { 30, new OpInfo ("PREDEC",0)},
    { 31, new OpInfo ("R_SHIFT",0)},
    { 36, new OpInfo ("CALL",1)},
    { 52, new OpInfo ("xxPUSHS",1)},
    { 56, new OpInfo ("xxPUSHS.W",2)},
    { 68, new OpInfo ("ALLOC",1)},
    { 72, new OpInfo ("xxALLOC.W",1)},
    { 84, new OpInfo ("PUSHC",1)},
    { 88, new OpInfo ("PUSHC.W",2)},
    { 100, new OpInfo ("PUSHAC",1)},
    { 104, new OpInfo ("PUSHAC.W",2)},
    { 116, new OpInfo ("PUSHAL",1)},
    { 120, new OpInfo ("xxPUSHAL.W",1)},
    { 132, new OpInfo ("PUSHL",1)},
    { 136, new OpInfo ("xxPUSHL.W",1)},
    { 148, new OpInfo ("PUSHAA",1)},
    { 152, new OpInfo ("xxPUSHAA.W",1)},
    { 164, new OpInfo ("PUSHA",1)},
    { 168, new OpInfo ("xxPUSHA.W",1)},
    { 180, new OpInfo ("PUSHAG",1)},
    { 184, new OpInfo ("PUSHAG.W",2)},
    { 196, new OpInfo ("PUSHG",1)},
    { 200, new OpInfo ("PUSHG.W",2)},
    { 216, new OpInfo ("JUMP",2)},
    { 232, new OpInfo ("JFALSE",2)},
    { 248, new OpInfo ("JTRUE",2)},
        };
        /// <summary>
        /// Set by the first timer tick; Run then blocks on _timesliceWait until a later tick
        /// releases it.
        /// </summary>
        private bool _wait;
        private System.Timers.Timer _timesliceTimer;
        private AutoResetEvent _timesliceWait;
        /// <summary>
        /// Restarted by DoReset; its elapsed milliseconds feed SYSTEM_TIMER_LO and SYSTEM_TIMER_HI.
        /// </summary>
        private Stopwatch _sinceReset;

        /// <summary>
        /// The register file has 128 words; PMMC receives this VM so its devices can reach memory
        /// and registers.
        /// </summary>
        public VM()
        {
            _mem = new Memory();
            registers = new ushort[128];
            _pmmc = new PMMC.PMMC(this);
            _wantsReset = false;
            Debug = false;
        }
        public PMMC.PMMC PMMC {
            get { return _pmmc; }
        }
        public byte[] ProgramMemory {
            get { return _mem.ProgramMemory; }
        }
        /// <summary>
        /// Base address for global operands; Load sets it to 0, so global n is at address n.
        /// </summary>
        public uint DataStart { get; set; }
        /// <summary>
        /// Set by DoReset to StackStart + StackSize.
        /// </summary>
        public uint HeapStart { get; set; }
        public uint StackStart { get; set; }
        public uint StackSize { get; set; }
        public bool Debug { get; set; }

        /// <summary>
        /// Loads the disk's application if one exists. On a load exception or a missing application
        /// it calls Stop, so Run's loop ends. In every case it requests a reset, so the loop's next
        /// pass restarts at 0x8000 with a fresh stack and heap.
        /// </summary>
        public void autoLoad()
        {
            if (this.PMMC.Disk.appExists())
            {
                FileReader f = new FileReader();
                try
                {
                    f.LoadFile(this.PMMC.Disk.appName, this);
                }
                catch(Exception)
                {
                    this.Stop();
                }
            }
            else
            {
                this.Stop();
            }

            this.Reset();
        }

        /// <summary>
        /// Stop makes an old loop exit at its next check. A thread still alive gets 100 ms to
        /// finish and is then aborted. Exceptions from Join or Abort, and from starting the new
        /// thread, are ignored.
        /// </summary>
        public void Start()
        {
            this.Stop(); // Make sure any previous version is terminated
            if (_vmThread != null)
            {
                if (_vmThread.IsAlive)
                {
                    try
                    {
                        var stopped = _vmThread.Join(100);
                        if (!stopped) _vmThread.Abort();
                    }
                    catch
                    {/* ignore */}
                    _vmThread = null;
                }
            }
            try
            {
                _vmThread = new Thread(VMMain);
                _vmThread.Start();
            }
            catch(Exception)
            {
                
            }
        }
        /// <summary>
        /// Only clears the flag; the VM thread stops after the current instruction, which may be
        /// blocked in a timeslice wait.
        /// </summary>
        public void Stop()
        {
            if(_running)
            {
                _running=false;
            }
        }
        /// <summary>
        /// Deferred: the flag is acted on by DoReset inside Run's loop, never on the calling
        /// thread.
        /// </summary>
        public void Reset()
        {
            _wantsReset = true;
        }
        public bool isRunning()
        {
            return _running;
        }

        /// <summary>
        /// The stack begins one word past MemSize. DoReset later places the heap at StackStart +
        /// StackSize, past the globals and the stack.
        /// </summary>
        public void Load(FileHeader header, BinaryReader data)
        {
            data.Read(_mem.ProgramMemory, 0,(int)header.CodeSize );
            DataStart = 0;
            // For example, a MemSize of 0x400 puts the first stack word at 0x401.
            StackStart = (ushort)(header.MemSize + 1);
            StackSize = header.StackSize;
        }



        /// <summary>
        /// Each Start gets a new event and timer. An exception from Run, such as an unknown opcode,
        /// a division by zero or no free heap, stops the VM and prints its message.
        /// </summary>
        private void VMMain()
        {
            _timesliceWait = new AutoResetEvent(false);
            if (_timesliceTimer != null) _timesliceTimer.Dispose(); // the timer of an earlier Start
            _timesliceTimer = new System.Timers.Timer();
            _timesliceTimer.Elapsed += _timesliceTimer_Elapsed;
            // Timer ticks every 20 ms: the program runs for about one tick, then waits for the
            // next.
            _timesliceTimer.Interval = 20;
            _timesliceTimer.Start();
            _wait = false;
            {
                try
                {
                    Run();
                }
                catch (Exception e)
                {
                    _running = false;
                    Console.WriteLine("VM stopped: {0}", e.Message);
                }
            }

        }

        /// <summary>
        /// Ticks alternate: one sets _wait, and the next, finding _wait still set, signals the
        /// event that Run waits on. If Run is busy when that signal comes, the event stays set, and
        /// the next WaitOne returns at once.
        /// </summary>
        private void _timesliceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if(_wait == false)
            {
                _wait = true;
            }
            else
            {
                _timesliceWait.Set();
            }
        }

        /// <summary>
        /// Sets PC to 0x8000, the first code byte, and puts SP, AP and FP at StackStart. The heap
        /// becomes one chunk from StackStart + StackSize to the end of data memory. For example,
        /// StackStart 0x401 and StackSize 0x200 give a heap chunk starting at 0x601. The flag is
        /// cleared last, after all devices are reset.
        /// </summary>
        private void DoReset()
        {
            PC = 0x8000;
            SP = (ushort)StackStart;
            AP = SP;
            FP = SP;
            _freeList = new List<MemChunk>();
            HeapStart = StackStart + StackSize;
            _freeList.Add(new MemChunk((ushort)HeapStart, (ushort)(_mem.DataLength - HeapStart)));

            // Zeroing both halves with the stopwatch restart makes the first timer step after
            // reset start from 0.
            SetRegister(SYSTEM_TIMER_LO, 0);
            SetRegister(SYSTEM_TIMER_HI, 0);
            _sinceReset = Stopwatch.StartNew();
            this.PMMC.Gfx.ScreenMode(2);
            this.PMMC.Gfx.Cls();
            this.PMMC.system.reset();
            this.PMMC.Timers.reset();
            this.PMMC.File.closeAll();
            this.PMMC.Text.toDisplay();
            this.PMMC.Com.Close();
            _wantsReset = false;
        }

        private void Run()
        {
            this._running = true;
            // autoLoad always requests a reset, so the first loop pass runs DoReset before any
            // instruction executes.
            this.autoLoad();
            int timingCount = 0;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            while ( _running ) {
                if ( _wantsReset ) {
                    DoReset();
                }
                // A PC of 0xF000 or higher, reached when CALL targets such an address, is a
                // built-in call. Arguments are copied in push order: with two, args[1] = word at
                // AP and args[0] = word at AP-1. The result is pushed, and opcode 10 then returns
                // it and unwinds the frame as for a program function.
                if( (PC & 0xF000) == 0xF000) {
		            UInt16 nargs = ReadShortU((ushort)(FP - 1));
                    UInt16[] args = new UInt16[nargs];
                    for(UInt16 i=0;i<nargs;i++) {
                        args[nargs-i-1] = ReadShortU((ushort)(AP-i));
                    }
                    PushStackU(_pmmc.handleCall(PC, args));
                    if(Debug) {
                        Console.Write("PMMC                                            Stack: ");
                        for(UInt16 t = (UInt16)StackStart;t<SP;t++) {
                            Console.Write("{0,4:X} ",ReadShortU(t));
                        }
                        Console.WriteLine("");
                    }
                    DoNextInstruction(10);
                } else {
                    if(Debug){
                        byte opCode = PeekProgramByte();
                        StringBuilder sb = new StringBuilder();
                        if(_opcodes.ContainsKey(opCode)) {
                            sb.Append(_opcodes[opCode].Mnemonic);
                            sb.Append(" ");
                            for(Int32 i=0;i<_opcodes[opCode].ArgCount;i++) {
                                sb.AppendFormat("{0,2:X} ",PeekProgramByte(i+1));
                            }
                        } else {
                            sb.Append("??");
                        }
                       Console.Write("PC:{0,4:X} AP:{1,4:X} FP:{2,4:X} SP:{3:X} {4,2:X}:",PC, AP, FP, SP, opCode);
                       Console.Write("{0,-12}",sb.ToString());
                       Console.Write("   Stack: ");
                        for(UInt16 t = (UInt16)StackStart;t<SP;t++) {
                            Console.Write("{0,4:X} ",ReadShortU(t));
                        }
                        Console.WriteLine("");
                    }
                    // NextProgramByte moves PC past the opcode, so operand reads inside the
                    // handler continue from there.
                    DoNextInstruction(NextProgramByte());
                }

                timingCount++;
                // A reset requested by the instruction just run, for example by autoLoad, happens
                // before any interrupt is entered.
                if ( _wantsReset ) DoReset();
                if(sw.ElapsedMilliseconds > 100){
                    sw.Restart();
                    timingCount = 0;
                }
                // Blocks until the timer's next tick.
                if(_wait) {
                    _timesliceWait.WaitOne();
                    _wait = false;
                }
                // update System timer and handle interrupts
                Register oldTime = GetRegister(SYSTEM_TIMER_LO);
                // The step is taken in 16 bits, so it stays right when the low word wraps.
                long newTime  =_sinceReset.ElapsedMilliseconds;
                SetRegister(SYSTEM_TIMER_HI,(ushort)((newTime >> 16) & 0xFFFF));
                SetRegister(SYSTEM_TIMER_LO,(ushort)(newTime & 0xFFFF));
                if(GetRegister(SYSTEM_TIMER_LO) != oldTime) {
                    // For example, an old low word of 0xFFF0 and a new one of 0x0010 count the
                    // timers down by 0x20.
                    PMMC.Timers.countDownAllTimers((ushort)(GetRegister(SYSTEM_TIMER_LO)-oldTime));
                    // At most one interrupt is dispatched per instruction, always the
                    // lowest-numbered pending timer. The frame matches CALL, so a RETURN in the
                    // handler restores the interrupted PC, AP and FP. There is no function-address
                    // slot under it, so its argument count is ISR_NARGS: RETURN then puts SP back
                    // where the interrupt found it and drops the handler's result.
                    for(ushort i=0;i<8;i++) {
                        if(PMMC.Timers.checkInterrupt(i)) {
                            PMMC.Timers.clearInterrupt(i);
                            ushort isrAddr = PMMC.Timers.getCallback(i);
                            // As in CALL with no arguments, AP is the interrupted top of stack, so
                            // RETURN's SP = AP - 0xFFFF, taken in 16 bits, is AP + 1, the
                            // interrupted SP.
                            ushort ap = (ushort)(SP - 1);
                            PushStackU(FP);
                            PushStackU(AP);
                            PushStackU(PC);
                            PushStackU(ISR_NARGS);
                            FP = SP;
                            AP = ap;
                            PC = (ushort)(isrAddr | 0x8000);
                            SP = FP;
                            // Four zeroed local words, the same space CALL reserves.
                            PushStackU(0);
                            PushStackU(0);
                            PushStackU(0);
                            PushStackU(0);
                            break;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Binary operators pop the right operand first, since it was pushed last. For example,
        /// pushing 7 then 3 and running SUB gives 4. Ordering tests compare as Int16, so 0xFFFF
        /// tests less than 1, and all tests push 1 or 0.
        /// </summary>
        private void DoNextInstruction(byte opcode)
        {
            UInt16 opArg1;
            UInt16 opArg2;
            UInt16 opArg3;
            Int16 s1;
            Int16 s2;
            uint offset;
            switch (opcode)
            {
                // 0 ENDSUB
                case 0:
                    // restore PC to top of stack (with high bit clear)
                    PC = (UInt16)(PopStackU() | 0x8000);
                    break;
                // 1 ASSIGN
                case 1:
                    // Value
                    opArg1 = PopStackU();
                    // The value was pushed after the address. It is pushed back after the store,
                    // so an assignment can feed another expression.
                    opArg2 = PopStackU();
                    WriteShortU(opArg2, opArg1);
                    PushStackU(opArg1);
                    break;
                // 2 PRINTLOCK
                case 2:
                    break;
                // 3 DEREFW
                case 3:
                    // Reads one byte at the popped address and pushes it zero-extended.
                    opArg1 = ReadByte(PopStackU());
                    PushStackU(opArg1);
                    break;
                // 4 OR
                case 4:
                    PushStackU((ushort)(PopStackU() | PopStackU())); 
                    break;
                // 5 AND
                case 5:
                    PushStackU((ushort)(PopStackU() & PopStackU())); 
                    break;
                // 6 TEST_EQ
                case 6:
                    opArg1 = PopStackU();
                    opArg2 = PopStackU();
                    // Equality gives the same answer signed or unsigned, so no Int16 cast is
                    // needed.
                    PushStackU((ushort)((opArg2 == opArg1) ? 1 : 0));
                    break;
                // 7 TEST_NE
                case 7:
                    opArg1 = PopStackU();
                    opArg2 = PopStackU();
                    PushStackU((ushort)((opArg2 == opArg1) ? 0 : 1)); 
                    break;
                // 8 TEST_LT
                case 8:
                    s1 = (Int16)(PopStackU());
                    s2 = (Int16)(PopStackU());
                    PushStackU((ushort)((s2 < s1) ? 1 : 0)); 
                    break;
                // Not in VM      9 GOSUB
   
                // 10 RETURN
                case 10:
                {
                    // Get return value
                    ushort value = PopStackU();
                    // Back to stack pointer of the call time
                    SP = FP;
                    // Get number of arguments passed
                    ushort nArgs = PopStackU();
                    // Get PC from stack
                    PC = PopStackU();
                    // Get saved AP from stack
                    ushort savedAP = PopStackU();
                    // Get saved FP from stack
                    ushort savedFP = PopStackU();
                    // Discard the Subroutine address
                    PopStackU();

                    // Set stack ap to pass top item on stack
                    SP = (UInt16)(AP - nArgs);
                    // Set previous AP and FP
                    AP = savedAP;
                    FP = savedFP;
                    // Push the return value, unless the frame is an interrupt's
                    if(nArgs != ISR_NARGS) PushStackU(value);
                    break;
                }
                // 11 TEST_GE
                case 11:
                    s1 = (Int16)(PopStackU());
                    s2 = (Int16)(PopStackU());
                    PushStackU((ushort)((s2 < s1) ? 0 : 1)); 
                    break;
                // 12 ADD
                case 12:
                    // Wraps at 16 bits: 0xFFFF + 2 gives 1.
                    PushStackU((ushort)(PopStackU() + PopStackU()));
                    break;
                // 13 SUB
                case 13:
                    s1 = (Int16)(PopStackU());
                    s2 = (Int16)(PopStackU());
                    PushStackU((ushort)(s2 - s1));
                    break;
                // 14 MUL
                case 14:
                    PushStackU((ushort)(PopStackU() * PopStackU()));
                    break;
                // 15 DIV
                case 15:
                    opArg1 = PopStackU();
                    opArg2 = PopStackU();
                    // Signed division truncates toward zero: -7 / 2 gives -3. A zero divisor
                    // throws and ends the VM.
                    PushStackU((ushort)(((Int16)opArg2)/((Int16)opArg1)));
                    break;
                // 16 MOD
                case 16:
                    opArg1 = PopStackU();
                    opArg2 = PopStackU();
                    // Unsigned remainder: -7 stored as 0xFFF9, mod 2, gives 1, not -1.
                    PushStackU((ushort)(opArg2 % opArg1));
                    break;
                // 17 NOT
                case 17:
                    PushStackU((ushort)((PopStackU()==0)?1:0));
                    break;
                // 18 NEG
                case 18:
                    // The popped value is widened to int before negation, so 5 becomes 0xFFFB
                    // after the cast.
                    PushStackU((ushort)(-PopStackU()));
                    break;
                // 19 L_SHIFT
                case 19:
                    opArg1 = PopStackU();
                    opArg2 = PopStackU();
                    // The shift runs on int and keeps the low 16 bits: 1 << 3 gives 8, and a count
                    // of 16 gives 0.
                    PushStackU((ushort)(opArg2 << opArg1));
                    break;
                // 20 POSTINC
                case 20:
                    // Pushes the old value and stores value + 1; the Int16 step wraps, so 0x7FFF
                    // becomes 0x8000.
                    offset = PopStackU();
                    s1 = (Int16)ReadShortU(offset);
                    PushStackU((ushort)s1);
                    s1++;
                    WriteShortU(offset, (ushort)s1);
                    break;
                // 21 POSTDEC
                case 21:
                    offset = PopStackU();
                    s1 = (Int16)ReadShortU(offset);
                    PushStackU((ushort)s1);
                    s1--;
                    WriteShortU(offset, (ushort)s1);
                    break;
                // 22 DROP
                case 22:
                    // Discards the top word, for example an expression result that is not used.
                    PopStackU();
                    break;
                // 23 DEREF
                case 23:
                    opArg1 = PopStackU();
                    opArg2 = ReadShortU(opArg1);
                    PushStackU(opArg2);
                    break;
                // 24 TEST_LE
                case 24:
                    s1 = (Int16)(PopStackU());
                    s2 = (Int16)(PopStackU());
                    PushStackU((ushort)((s2 > s1) ? 0 : 1)); 
                    break;
                // 25 DUP
                case 25:
                    opArg1 = PopStackU();
                    PushStackU(opArg1);
                    PushStackU(opArg1);
                    break;
                // 26 TEST_GT
                case 26:
                    s1 = (Int16)(PopStackU());
                    s2 = (Int16)(PopStackU());
                    PushStackU((ushort)((s2 > s1) ? 1 : 0)); 
                    break;
                // 28 XOR
                case 28:
                    PushStackU((ushort)(PopStackU() ^ PopStackU()));
                    break;
                // 29 PREINC
                case 29:
                    offset = PopStackU();
                    // Unlike POSTINC, the incremented value is pushed.
                    s1 = (Int16)ReadShortU(offset);
                    s1++;
                    PushStackU((ushort)s1);
                    WriteShortU(offset, (ushort)s1);
                    break;
                // 30 PREDEC
                case 30:
                    offset = PopStackU();
                    s1 = (Int16)ReadShortU(offset);
                    s1--;
                    PushStackU((ushort)s1);
                    WriteShortU(offset, (ushort)s1);
                    break;
                // 31 R_SHIFT
                case 31:
                    opArg1 = PopStackU();
                    opArg2 = PopStackU();
                    // Both operands are non-negative ints after widening, so the shift brings in
                    // zeros: 0x8000 >> 1 gives 0x4000.
                    PushStackU((ushort)(opArg2 >> opArg1));
                    break;
                // OP_CODE 36 CALL
                case (36):
                {
                    // Next byte is number of args. On Stack should be the address of the called function
                    // build a stack frame in preparation for CALL
                    uint nArgs = NextProgramByte();
                    // PeekStackU reads SP - nArgs - 1, so with two arguments the function address
                    // is the third word from the top, under them.
                    ushort caddr = PeekStackU((ushort)nArgs);
                    // The top word, the last argument, becomes the new AP.
                    ushort ap = (ushort)(SP - 1);
		            // Save FP on stack
                    PushStackU(FP);
		            // Save AP on stack
		            PushStackU(AP);
                    // Save PC on stack
                    PushStackU(PC);
                    // Save nArgs on stack
                    PushStackU((ushort)nArgs);
		            // Set FP to SP
                    FP = SP;
                    // Set AP = SP - 1
		            AP = ap;
                    // PC = caddr (imediately after pop)
                    PC = (ushort)(caddr | 0x8000);
		            // SP = FP (to set up local variable space)
                    SP = FP;
                    // Data initialised = 0 by default    
                    PushStackU(0);
                    PushStackU(0);
                    PushStackU(0);
                    PushStackU(0);
                    break;
                }
                // OP_ALLOC 0x44
                case (68):
                    // Rebuilds the local area from FP with the operand's count of zero words, 0 to
                    // 255, replacing CALL's four default slots.
                    s1 = NextProgramByte();
                    SP = FP; // Stack manipulation must start at top of stack to allow auto variables.
                    for(int i = 0;i< s1;i++) {
                        PushStackU(0);
                    }
                    break;
                // OP_PUSHC 0x54
                case (84):
                // Push Anything
                    PushStackU(NextProgramByte());
                    break;
                // OP_PUSHC2 0x58
                case (88):
                //Push Short
                    opArg1 = NextProgramShortU();
                    PushStackU(opArg1);
                    break;
                // OP_PUSHAC 0x64
                case (100):
                    // A nonzero byte is pushed as a constant, and 6 also switches the disk to its
                    // flash application and reloads it, which requests a reset. A zero byte copies
                    // a block of words: the destination advances by one per word and the source by
                    // two. For example, size 2, source 0x100 and destination 0x200 fill 0x200 from
                    // 0x100 and 0x201 from 0x102; a size of 0 copies nothing.
                    opArg1 = NextProgramByte();
                    if(opArg1 != 0) {
                        PushStackU(opArg1);
                        if(opArg1 == 6) {
                            this.PMMC.Disk.useFlashApp();
                            this.autoLoad();
                        }
                    } else {
                        opArg2 = PopStackU();   // Size of the block
                        opArg3 = PopStackU();   // Source address
                        opArg1 = PopStackU();   // Destination address
                        // Write the block
                        for(int i = 0; i < opArg2; i++) {
                            WriteShortU(opArg1, ReadShortU(opArg3));
                            opArg1++;
                            opArg3 += 2;
                        }
                    }
                    break;
                // OP_PUSHAC2 0x68
                case (104):
                    PushStackU(NextProgramShortU());
                    break;
                // OP_PUSHAL 0x74 (local byte)
                case (116):
                    // Pushes the address of local n, which is FP + n.
                    offset = (ushort)(FP + NextProgramByte());
                    PushStackU((ushort)offset);
                    break;
                // OP_PUSHL 0x84 (local byte)
                case (132):
                    opArg1 = NextProgramByte();
                    opArg2 =  ReadShortU((ushort)(FP + opArg1));
                    PushStackU(opArg2);
                    break;
                // OP_PUSHAA 0x94 (argument byte)
                case (148):
                    // Pushes the address of argument n, which is AP - n.
                    PushStackU((ushort)(AP - NextProgramByte()));
                    break;
                // OP_PUSHA 0xa4 (argument byte)
                case (164):
                    offset = (ushort)(AP -NextProgramByte());
                    PushStackU(ReadShortU(offset));
                    break;
                // OP_PUSHAG 0xb4 (global byte)
                case (180):
                    offset = DataStart + NextProgramByte();
                    PushStackU((ushort)offset);
                    break;
                // OP_PUSHAG2 0xb8 (global short)
                case (184):
                    offset = DataStart + NextProgramShortU();
                    PushStackU((ushort)offset);
                    break;
                // OP_PUSHG 0xc4 (global byte)
                case (196):
                    offset = DataStart + NextProgramByte();
                    PushStackU(ReadShortU(offset));
                    break;
                // OP_PUSHG2 0xc8 (global short)
                case (200):
                    offset = DataStart + NextProgramShortU();
                    PushStackU(ReadShortU(offset));
                    break;
                // OP_JUMP 0xd8
                case (216):
                    // Jump targets are absolute code offsets, given bit 0x8000 like every PC set
                    // here.
                    PC=(ushort)(NextProgramShortU() | 0x8000);
                    break;
                // OP_JFALSE 0xe8
                case (232):
                    // The target is read before the condition is popped, so when the test fails PC
                    // already points past the operand.
                    opArg1 = NextProgramShortU();
                    opArg2 = PopStackU();
                    if(opArg2 == 0) {
                        PC = (UInt16)(opArg1 | 0x8000);    
                    }
                    break;
                // OP_JTRUE 0xf8
                case (248):
                    opArg1 = NextProgramShortU();
                    opArg2 = PopStackU();
                    if(opArg2 != 0) {
                        PC = (UInt16)(opArg1 | 0x8000);    
                    }
                    break;
                // Unknown Opcode
                default:
                    // The exception ends Run, and VMMain catches it and stops the VM.
                    throw new InvalidOperationException(String.Format("Unknown opcode: 0x{0:X}", opcode));
            }
        }

        /// <summary>
        /// Leaves PC unchanged; only the Debug trace uses it.
        /// </summary>
        private byte PeekProgramByte()
        {
            return _mem.ReadByte((UInt16)(PC | 0x8000));
        }
        private byte PeekProgramByte(Int32 incr)
        {
            // Addition binds tighter than OR, so this reads (PC + incr) | 0x8000.
            return _mem.ReadByte((uint)(PC + incr | 0x8000));
        }
        private byte NextProgramByte()
        {
            // Reads at the current PC, then moves PC on by one.
            return _mem.ReadByte((UInt16)((PC++) | 0x8000));
        }

        /// <summary>
        /// PC advances by two, past both operand bytes.
        /// </summary>
        private UInt16 NextProgramShortU()
        {
            UInt16 s = _mem.ReadUShort((UInt16)(PC | 0x8000));
            PC += 2;
            return s;
        }

        public byte ReadByte(uint addr)
        {
            return _mem.ReadByte(addr);
        }
        public ushort ReadShortU(uint addr)
        {
            return _mem.ReadUShort(addr);
        }

        public void WriteByte(uint addr, Byte value)
        {
            _mem.WriteByte(addr,value);
        }
        public void WriteShortU(uint addr, UInt16 value)
        {
            _mem.WriteUShort(addr,value);
        }


        /// <summary>
        /// Pre-decrement matches PushStackU's post-increment, so a pop returns the last word
        /// pushed.
        /// </summary>
        private UInt16 PopStackU()
        {
            SP--;
            return ReadShortU(SP);
        }
        private void PushStackU(ushort v)
        {
            WriteShortU(SP,v);
            SP++;
        }
        private UInt16 PeekStackU(UInt16 offset)
        {
            // Offset 0 is the top word, at SP - 1.
            return ReadShortU((UInt16)(SP-offset-1));
        }
        private void WriteStackU(UInt16 offset, UInt16 v)
        {
            WriteShortU ((UInt16)(SP-offset-1), v);
        }




        /// <summary>
        /// Reads bytes up to a zero byte and drops any byte of 128 or more; for example 0x41, 0xC1,
        /// 0x42, 0 gives "AB".
        /// </summary>
        public  string ReadString(uint ptr)
        {
            var sb = new StringBuilder();
            byte t;
            while ((t = ReadByte(ptr++)) != 0) {
                if (t<128) sb.Append((char) t);
            }
            return sb.ToString();
        }

        /// <summary>
        /// First fit, taken from the end of the chunk. A one-word size header sits just before the
        /// returned address, so each block uses size + 1 units.
        /// </summary>
        public UInt16 Alloc(UInt16 size)
        {
            // Since Size must exceed size, a chunk of exactly size + 1 is used up, leaving it at
            // size 0. For example, Start 0x600, Size 0x100 and a request of 0x10 put the header at
            // 0x6EF, return 0x6F0 and leave Size at 0xEF. If no chunk fits, the exception stops
            // the VM.
            foreach ( var c in _freeList ) {
                if (c.Size > size) {
                    uint addr = c.Start + c.Size - size - 1;
                    c.Size -= (ushort)(size + 1);
                    WriteShortU(addr, size); // store size allocated
                    return (UInt16)(addr + 1);
                }
            }
            throw new OutOfMemoryException(String.Format("No memory to allocate {0:D} bytes", size));
        }
        /// <summary>
        /// Gives the block, with its header word, back to the front of the free list.
        /// </summary>
        public void Free(Int32 addr)
        {
            // The size comes from the header word at addr - 1. Inserting at index 0 makes this
            // block the first one Alloc's scan tries.
            _freeList.Insert(0, new MemChunk((uint)(addr - 1), (uint)(ReadShortU((uint)(addr - 1)) + 1)));
        }      
        public void SetRegister(Int32 addr, Register value)
        {
            // Valid indexes run from 0 to 127; any other throws.
            registers[addr] = value;
        }
        public Register GetRegister(Int32 addr)
        {
            return registers[addr];
        }


    }
    /// <summary>
    /// Holds a trace label and the count of operand bytes printed after it.
    /// </summary>
    public class OpInfo {
        public OpInfo(string mnemonic, Int32 argcount) {
            Mnemonic = mnemonic;
            ArgCount = argcount;
        }
        public string  Mnemonic { get;set; }
        public Int32 ArgCount {get;set;}
    }
}
