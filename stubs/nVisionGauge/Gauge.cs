// Stand-in for one nVision pressure gauge (chassis with a lower and an upper pressure module and a
// BARO module, or an RTD100 and an MA20 with the BARO: Modules.cs), reached over TCP the way GarvoNia's
// ChassisManager/CommTCP reach a gauge on 127.0.0.1:3210.
// It speaks the protocol written down at the top of GarvoNia's ChassisnVision.Protocol.cs: "cmd;cmd...\r\n" in,
// one "data|XXXXXXXX\r\n" line per command out, "BIN|...\x10\x03|XXXXXXXX\r\n" for binary replies,
// with CommTCP's telnet framing (0xFF doubled, NUL after a bare CR) both ways. It keeps the gauge's
// state (identity, modules, settings, clock, recording, runs) and answers from it; the module
// bootloader (MSP430 BSL over XSCD:PASSX) is emulated so a module firmware update runs to its end.
// The chassis controller's own bootloader (FlashMagic ISP) is not emulated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Units = GarvoNia.Common.Unit.Units;

namespace NVisionGauge
{
    public sealed partial class GaugeModule
    {
        public int Slot;
        public byte Type;                 // 01 pressure, 02 RTD100, 03 MA20, 04 BARO (ModuleBase.ModuleTypes)
        public string SerialNumber;
        public string Model;
        public string FirmwareVersion;
        public bool Enabled = true;
        public float FullRange;
        public float Reading;             // present value, in Units.PSI
        public byte ReadingUnit = (byte)Units.PSI;
        public bool Absolute;
        // Settings read and written by name ("CALDATE", "UserS", "UserUnitFactor1", ...), kept in
        // the text form the protocol carries (hex where the command says HEX).
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Module program memory as the bootloader sees it (address -> byte); filled by BSL writes.
        public Dictionary<int, byte> Flash = new Dictionary<int, byte>();
        public bool ToPC;                 // XSCD:SNSTOPC, its serial line switched to the host
        public bool ParityEven;           // XSCD:PAREVEN, part of the bootloader entry sequence
        public bool InBootloader;
        public bool BslUnlocked;
        public byte[] Password = Enumerable.Repeat((byte)0xFF, 32).ToArray();

        public string Get(string key) { string v; return Values.TryGetValue(key, out v) ? v : null; }
    }

    public sealed class GaugeRun
    {
        public DateTime Start;
        public string Tag = string.Empty;
        public int IntervalMs;
        public List<GaugeModule> Modules = new List<GaugeModule>();   // snapshots taken at start
        public List<List<float>> Samples = new List<List<float>>();
        public int NumPoints { get { return Samples.Count == 0 ? 0 : Samples.Min(s => s.Count); } }
    }

    public sealed partial class Gauge : IDisposable
    {
        public const int NAK = unchecked((int)0x80000000);
        public const int ErrUnknownCommand = 0x10C;
        public const int ErrBadArgument = 0x10D;
        public const int ErrOutOfRange = 0x10E;
        private const uint RecHeader = 0x80400000, RecRecording = 0x1000, RecNotRecording = 0x2000;

        // Identity
        public string SerialNumber = "612345";
        public string Model = "NV";
        public string FirmwareVersion = "R080014.02.00.00";
        public byte CpldVersion = 0x21;
        public int Baud = 115200;
        public int Protocol = 2;

        // Chassis settings
        public uint AdminPassword;
        public uint ScreenLockPassword;
        public string MessageStore = "GAUGE 1";
        public short AutoOffSeconds = 600;
        public ushort BacklightSeconds = 60;
        public int LoggingIntervalMs = 100;
        public string RunTags = "Line 1,Line 2";
        public bool RunTagsEnabled;
        public bool RunTagListEnabled;
        public string ScreenOrder = "23,24,27";
        public string ScreensEnabled = "23,24,27";
        public bool ShowCustomStartup;
        public bool ShowScreenNumber = true;
        public ushort CfgBits;
        public bool ScreenLocked;
        public string ShownTitle = string.Empty, ShownMessage = string.Empty;
        public int ShownScreen;

        // Clock: the gauge keeps local wall-clock seconds since 1970; the offset is what TIME! set.
        public TimeSpan ClockOffset = TimeSpan.FromHours(-3);
        public short TimeZoneMinutes;
        public bool ClockSet;
        public DateTime Now { get { return DateTime.Now + ClockOffset; } }

        // Recording
        public bool Recording;
        public bool MemoryFull;
        public int MemoryCapacity = 200000;   // stored points (all modules) before memory is full
        public List<GaugeRun> Runs = new List<GaugeRun>();
        private DateTime _nextSample;

        public List<GaugeModule> Modules = new List<GaugeModule>();
        /// <summary>While set, the gauge reads its input and answers nothing.</summary>
        public bool Silent;
        /// <summary>Every command line received, for inspection.</summary>
        public List<string> Log = new List<string>();

        private readonly object _lock = new object();
        private TcpListener _listener;
        private Thread _acceptThread, _sampleThread;
        private volatile bool _running;
        private readonly List<Connection> _connections = new List<Connection>();

        public Gauge(int port = 3210, ModuleSet moduleSet = ModuleSet.Pressure)
        {
            Port = port;
            if (moduleSet == ModuleSet.RtdMa20)
            {
                AddRtdMa20Modules();   // Modules.cs
            }
            else
            {
                Modules.Add(NewPressureModule(1, "L10001", "PM-100PSIG", 100f, 14.2f, false));
                Modules.Add(NewPressureModule(2, "U20002", "PM-1000PSIG", 1000f, 250.5f, false));
            }
            GaugeModule baro = NewPressureModule(3, "B30003", "BARO", 16f, 14.5f, true);
            baro.Type = 4;
            baro.FirmwareVersion = "R120001.04";
            Modules.Add(baro);
        }

        public int Port { get; private set; }
        public object SyncRoot { get { return _lock; } }

        private static GaugeModule NewPressureModule(int slot, string sn, string model, float range, float reading, bool absolute)
        {
            GaugeModule m = NewModule(slot, 1, sn, model, "R090003.02", (byte)Units.PSI);   // Modules.cs
            m.FullRange = range;
            m.Reading = reading;
            m.Absolute = absolute;
            m.Values["AVAILIBLEUNITS"] = "00000221";   // PSIA, bar, kPa bits
            m.Values["DEFAULTUNIT"] = "00000001";
            m.Values["ZEROLIMIT"] = Hex(0.5f);
            m.Values["WATERREF"] = "00";
            m.Values["UserUnitFactor1"] = Hex(1.0f);
            m.Values["UserUnitOffset1"] = Hex(0.0f);
            m.Values["UserUnitResolution1"] = "01";
            m.Values["UserUnitAbsolute1"] = "00";
            m.Values["UserUnitName1"] = ToHexText("User unit 1");
            return m;
        }

        public GaugeModule Module(int slot) { return Modules.FirstOrDefault(m => m.Slot == slot); }

        #region Server
        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            _nextSample = DateTime.MaxValue;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "nVisionGauge accept" };
            _acceptThread.Start();
            _sampleThread = new Thread(SampleLoop) { IsBackground = true, Name = "nVisionGauge sampler" };
            _sampleThread.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch { }
            DropConnections();
            _acceptThread?.Join(1000);
            _sampleThread?.Join(1000);
        }

        public void Dispose() { Stop(); }

        /// <summary>Closes every open connection, as a gauge that is switched off or unplugged.</summary>
        public void DropConnections()
        {
            lock (_connections)
            {
                foreach (Connection c in _connections)
                {
                    try { c.Socket.Close(); } catch { }
                }
                _connections.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    Socket s = _listener.AcceptSocket();
                    s.NoDelay = true;
                    Connection c = new Connection(this, s);
                    lock (_connections) { _connections.Add(c); }
                    new Thread(c.Run) { IsBackground = true, Name = "nVisionGauge connection" }.Start();
                }
                catch (Exception)
                {
                    if (!_running) return;
                }
            }
        }

        private void SampleLoop()
        {
            while (_running)
            {
                lock (_lock)
                {
                    double t = (DateTime.Now - DateTime.Today).TotalSeconds;
                    // Readings move slowly, in steps of 1/64 psi so their float bytes stay simple.
                    foreach (GaugeModule m in Modules.Where(x => x.Type == 1))
                    {
                        m.Reading = (float)(Math.Round((m.FullRange * 0.1 + m.Slot + Math.Sin(t / 5.0)) * 64) / 64.0);
                    }
                    SampleModules(t);
                    while (Recording && DateTime.Now >= _nextSample)
                    {
                        GaugeRun run = Runs[Runs.Count - 1];
                        for (int i = 0; i < run.Modules.Count; i++)
                        {
                            run.Samples[i].Add(Module(run.Modules[i].Slot).Reading);
                        }
                        _nextSample = _nextSample.AddMilliseconds(run.IntervalMs);
                        if (StoredPoints() >= MemoryCapacity)
                        {
                            Recording = false;
                            MemoryFull = true;
                        }
                    }
                }
                Thread.Sleep(10);
            }
        }

        private int StoredPoints() { return Runs.Sum(r => r.Samples.Sum(s => s.Count)); }
        #endregion

        #region Connection: telnet framing, lines, pass-through bytes
        private sealed class Connection
        {
            public readonly Socket Socket;
            private readonly Gauge _gauge;
            private readonly List<byte> _line = new List<byte>();
            private bool _afterCR, _skipLF, _iac;
            private int _iacNeeded;
            private int _rawLeft;             // bytes still to come for a XSCD:PASSX pass-through
            private int _rawSlot;
            private readonly List<byte> _raw = new List<byte>();

            public Connection(Gauge gauge, Socket socket) { _gauge = gauge; Socket = socket; }

            public void Run()
            {
                byte[] buf = new byte[4096];
                try
                {
                    while (true)
                    {
                        int n = Socket.Receive(buf);
                        if (n <= 0) break;
                        for (int i = 0; i < n; i++) Telnet(buf[i]);
                    }
                }
                catch (Exception) { }
                finally
                {
                    try { Socket.Close(); } catch { }
                }
            }

            // Undoes CommTCP's telnet framing: FF FF is FF, CR NUL is CR, other IAC commands go.
            private void Telnet(byte b)
            {
                if (_iacNeeded > 0) { _iacNeeded--; return; }
                if (_iac)
                {
                    _iac = false;
                    if (b == 0xFF) { Data(0xFF); }
                    else if (b >= 0xFB && b <= 0xFE) { _iacNeeded = 1; }
                    return;
                }
                if (b == 0xFF) { _iac = true; _afterCR = false; return; }
                if (_afterCR && b == 0x00) { _afterCR = false; return; }
                _afterCR = (b == 0x0D);
                Data(b);
            }

            private void Data(byte b)
            {
                if (_skipLF)
                {
                    _skipLF = false;
                    if (b == 0x0A) return;
                }
                if (_rawLeft > 0)
                {
                    _raw.Add(b);
                    if (--_rawLeft == 0)
                    {
                        byte[] bytes = _raw.ToArray();
                        _raw.Clear();
                        byte[] reply;
                        lock (_gauge._lock) { reply = _gauge.PassThrough(_rawSlot, bytes); }
                        if (reply != null && reply.Length > 0 && !_gauge.Silent) Send(reply);
                    }
                    return;
                }
                if (b == 0x0D || b == 0x0A)
                {
                    _skipLF = (b == 0x0D);
                    if (_line.Count > 0)
                    {
                        string line = Encoding.ASCII.GetString(_line.ToArray());
                        _line.Clear();
                        Line(line);
                    }
                    return;
                }
                _line.Add(b);
            }

            private void Line(string line)
            {
                MemoryStream reply = new MemoryStream();
                lock (_gauge._lock)
                {
                    _gauge.Log.Add(line);
                    if (_gauge.Silent) return;
                    string subsystem = string.Empty;
                    foreach (string part in line.Split(';'))
                    {
                        string command = part.Trim();
                        if (command.StartsWith(":"))
                        {
                            subsystem = string.Empty;
                            command = command.Substring(1);
                        }
                        string word = command.Split(' ')[0];
                        int colon = word.LastIndexOf(':');
                        if (colon >= 0)
                        {
                            subsystem = word.Substring(0, colon + 1).ToUpperInvariant();
                            command = command.Substring(colon + 1);
                        }
                        byte[] r = _gauge.Execute(subsystem, command, this);
                        if (r != null) reply.Write(r, 0, r.Length);
                    }
                }
                if (reply.Length > 0) Send(reply.ToArray());
            }

            public void ExpectRaw(int slot, int count) { _rawSlot = slot; _rawLeft = count; _raw.Clear(); }

            // CommTCP's telnet framing toward the host: FF doubled, NUL after a CR not followed by LF.
            private void Send(byte[] data)
            {
                List<byte> o = new List<byte>(data.Length + 16);
                for (int i = 0; i < data.Length; i++)
                {
                    o.Add(data[i]);
                    if (data[i] == 0xFF) o.Add(0xFF);
                    else if (data[i] == 0x0D && (i == data.Length - 1 || data[i + 1] != 0x0A)) o.Add(0x00);
                }
                try { Socket.Send(o.ToArray()); } catch (Exception) { }
            }
        }
        #endregion

        #region Replies
        private static byte[] Reply(string data, int code)
        {
            return Encoding.ASCII.GetBytes(string.Format("{0}|{1:X8}\r\n", data, code));
        }
        private static byte[] Ack(string data = "") { return Reply(data, 0); }
        private static byte[] Nak(int error) { return Reply(string.Empty, NAK | error); }

        private byte[] Binary(byte[] payload)
        {
            MemoryStream s = new MemoryStream();
            s.Write(Encoding.ASCII.GetBytes("BIN|"), 0, 4);
            bool rle = Protocol >= 4;
            for (int i = 0; i < payload.Length;)
            {
                int run = 1;
                while (i + run < payload.Length && payload[i + run] == payload[i] && run < 250) run++;
                if (rle && run >= 4)
                {
                    s.WriteByte(0x10); s.WriteByte(0x01); s.WriteByte((byte)run); s.WriteByte(payload[i]);
                    i += run;
                    continue;
                }
                if (payload[i] == 0x10) s.WriteByte(0x10);
                s.WriteByte(payload[i]);
                i++;
            }
            s.WriteByte(0x10); s.WriteByte(0x03);
            byte[] end = Encoding.ASCII.GetBytes("|00000000\r\n");
            s.Write(end, 0, end.Length);
            return s.ToArray();
        }

        public static string Hex(float f) { return BitConverter.SingleToInt32Bits(f).ToString("X8"); }
        public static float FromHex(string h) { return BitConverter.Int32BitsToSingle(Convert.ToInt32(h, 16)); }
        public static string ToHexText(string s) { return string.Concat(Encoding.ASCII.GetBytes(s).Select(b => b.ToString("X2"))); }
        public static string FromHexText(string h)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < h.Length; i += 2)
            {
                byte b = Convert.ToByte(h.Substring(i, 2), 16);
                if (b == 0) break;
                sb.Append((char)b);
            }
            return sb.ToString();
        }
        #endregion

        #region Commands
        private byte[] Execute(string subsystem, string command, Connection connection)
        {
            string[] t = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) return Ack();
            string word = t[0].ToUpperInvariant();
            try
            {
                switch (subsystem)
                {
                    case "": return Root(word, t, command);
                    case "MOD:": return ModuleCommand(t);
                    case "REC:": return RecordCommand(word, t);
                    case "XSCD:": return LineControl(word, t, connection);
                    case "DBG:": return Debug(word, t);
                    default: return Nak(ErrUnknownCommand);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException || ex is ArgumentException)
            {
                return Nak(ErrBadArgument);
            }
        }

        private static string Rest(string command)
        {
            int i = command.IndexOf(' ');
            return i < 0 ? string.Empty : command.Substring(i + 1);
        }

        private static string HexArgument(string[] t)
        {
            // "<CMD> HEX <digits>"
            if (t.Length < 3 || !t[1].Equals("HEX", StringComparison.OrdinalIgnoreCase)) throw new FormatException();
            return t[2];
        }

        private byte[] Root(string word, string[] t, string command)
        {
            switch (word)
            {
                case "VER?": return Ack(FirmwareVersion);
                case "SN?": return Ack(SerialNumber);
                case "MOD?": return Ack(Model);
                case "MODULES?":
                    int mask = 0;
                    foreach (GaugeModule m in Modules) mask |= 1 << (m.Slot - 1);
                    return Ack(mask.ToString("X"));
                case "CPLD?": return Ack(CpldVersion.ToString("X2"));
                case "PING?": return Ack("P");
                case "PROTOCOL!": Protocol = int.Parse(t[1]); return Ack();
                case "BAUD!": Baud = int.Parse(t[1]); return Ack();
                case "BAUD?": return Ack(Baud.ToString(CultureInfo.InvariantCulture));
                case "RESET!":
                    // The gauge restarts: it answers nothing and comes back at the default rate.
                    Baud = 115200; Protocol = 2; Recording = false;
                    foreach (GaugeModule m in Modules) { m.ToPC = false; m.InBootloader = false; }
                    return null;
                case "EBL!": return t.Length > 1 && t[1] == "!@#$" ? Ack() : Nak(ErrBadArgument);
                case "ADMINPWD?": return Ack(AdminPassword.ToString("X8"));
                case "ADMINPWD!": AdminPassword = uint.Parse(t[1]); return Ack();
                case "LOCKPWD?": return Ack(ScreenLockPassword.ToString("X8"));
                case "LOCKPWD!": ScreenLockPassword = uint.Parse(t[1]); return Ack();
                case "MESG?": return Ack(ToHexText(MessageStore));
                case "MESG!": MessageStore = FromHexText(HexArgument(t)); return Ack();
                case "AUTOOFF?": return Ack(AutoOffSeconds.ToString("X4"));
                case "AUTOOFF!": AutoOffSeconds = short.Parse(t[1]); return Ack();
                case "BACKLIGHT?": return Ack(BacklightSeconds.ToString("X4"));
                case "BACKLIGHT!": BacklightSeconds = ushort.Parse(t[1]); return Ack();
                case "LOGINTERVAL?": return Ack(LoggingIntervalMs.ToString("X8"));
                case "LOGINTERVAL!":
                    int interval = int.Parse(t[1]);
                    if (interval <= 0) return Nak(ErrOutOfRange);
                    LoggingIntervalMs = interval;
                    return Ack();
                case "RUNTAGS?": return Ack(RunTags);
                case "RUNTAGS!": RunTags = Rest(command); return Ack();
                case "RUNTAGSEN?": return Ack(RunTagsEnabled ? "1" : "0");
                case "RUNTAGSEN!": RunTagsEnabled = int.Parse(t[1]) != 0; return Ack();
                case "RUNTAGLISTEN?": return Ack(RunTagListEnabled ? "1" : "0");
                case "RUNTAGLISTEN!": RunTagListEnabled = int.Parse(t[1]) != 0; return Ack();
                case "SCREENORDER?": return Ack(ScreenOrder);
                case "SCREENORDER!": ScreenOrder = ScreenList(t[1]); return Ack();
                case "SCREENS?": return Ack(ScreensEnabled);
                case "SCREENS!": ScreensEnabled = ScreenList(t[1]); return Ack();
                case "CUSTOMSTARTUP?": return Ack(ShowCustomStartup ? "1" : "0");
                case "CUSTOMSTARTUP!": ShowCustomStartup = int.Parse(t[1]) != 0; return Ack();
                case "SCREENNUM?": return Ack(ShowScreenNumber ? "1" : "0");
                case "SCREENNUM!": ShowScreenNumber = int.Parse(t[1]) != 0; return Ack();
                case "CFGBITS?": return Ack(CfgBits.ToString("X4"));
                case "CFGBITS!": CfgBits = ushort.Parse(t[1]); return Ack();
                case "LOCKED?": return Ack(ScreenLocked ? "01" : "00");
                case "TIME!":
                    int seconds = Convert.ToInt32(HexArgument(t), 16);
                    ClockOffset = new DateTime(1970, 1, 1).AddSeconds(seconds) - DateTime.Now;
                    ClockSet = true;
                    return Ack();
                case "TZ!": TimeZoneMinutes = Convert.ToInt16(HexArgument(t), 16); return Ack();
                case "SI!": ShownScreen = int.Parse(t[1]); return Ack();
                default: return Nak(ErrUnknownCommand);
            }
        }

        private static string ScreenList(string list)
        {
            return string.Join(",", list.Split(',').Select(s => Convert.ToByte(s, 16).ToString("X2")));
        }

        private byte[] Debug(string word, string[] t)
        {
            switch (word)
            {
                case "SMT!": ShownTitle = FromHexText(HexArgument(t)); return Ack();
                case "SM!": ShownMessage = FromHexText(HexArgument(t)); return Ack();
                default: return Nak(ErrUnknownCommand);   // factory diagnostics are not served
            }
        }

        private byte[] ModuleCommand(string[] t)
        {
            string word = t[0];
            bool write = word.EndsWith("!");
            bool read = word.EndsWith("?");
            if (!write && !read) return Nak(ErrUnknownCommand);
            string name = word.Substring(0, word.Length - 1);
            int slot = int.Parse(t[1]);
            if (name.Equals("EBL", StringComparison.OrdinalIgnoreCase) || name.Equals("DBL", StringComparison.OrdinalIgnoreCase))
            {
                if (t.Length < 3 || t[2] != "!@#$") return Nak(ErrBadArgument);
                GaugeModule bm = Module(slot);
                if (bm != null && name.Equals("DBL", StringComparison.OrdinalIgnoreCase)) bm.InBootloader = false;
                return Ack();
            }
            GaugeModule m = Module(slot);
            if (m == null) return Nak(ErrOutOfRange);
            int next = 2;
            string key = name;
            if (name.StartsWith("UserUnit", StringComparison.OrdinalIgnoreCase))
            {
                key = name + t[next++];
            }
            if (next < t.Length && t[next].Equals("HEX", StringComparison.OrdinalIgnoreCase)) next++;
            string value = string.Join(" ", t.Skip(next));
            byte[] typed = TypedModuleCommand(m, name, read, value);   // RTD100 and MA20, Modules.cs
            if (typed != null) return typed;

            switch (name.ToUpperInvariant())
            {
                case "TYPE": return read ? Ack(m.Type.ToString("X2")) : Nak(ErrUnknownCommand);
                case "SN":
                    if (read) return Ack(m.SerialNumber);
                    m.SerialNumber = value; return Ack();
                case "MODEL": return read ? Ack(m.Model) : Nak(ErrUnknownCommand);
                case "VER": return read ? Ack(m.FirmwareVersion) : Nak(ErrUnknownCommand);
                case "FULLRANGE": return read ? Ack(Hex(m.FullRange)) : Nak(ErrUnknownCommand);
                case "E":
                    if (read) return Ack(m.Enabled ? "1" : "0");
                    m.Enabled = int.Parse(value) != 0; return Ack();
                case "READING": return read ? Ack(Hex(m.Reading) + "," + m.ReadingUnit.ToString("X2")) : Nak(ErrUnknownCommand);
                case "UNIT":
                    if (read) return Ack(m.ReadingUnit.ToString("X2"));
                    m.ReadingUnit = byte.Parse(value); return Ack();
                case "MESG":
                    if (read) return Ack(m.Get("MESG") ?? string.Empty);
                    m.Values["MESG"] = ToHexText(FromHexText(value)); return Ack();
            }
            if (read)
            {
                string v = m.Get(key);
                return v == null ? Nak(ErrUnknownCommand) : Ack(v);
            }
            if (m.Get(key) == null) return Nak(ErrUnknownCommand);
            if (value.Length == 0) return Nak(ErrBadArgument);
            m.Values[key] = value;
            return Ack();
        }
        #endregion

        #region Recording and runs
        private byte[] RecordReply(uint status)
        {
            return Reply(string.Empty, unchecked((int)(RecHeader | (Recording ? RecRecording : RecNotRecording) | status)));
        }

        private byte[] RecordCommand(string word, string[] t)
        {
            switch (word)
            {
                case "RECORDING?": return Ack(Recording ? "01" : "00");
                case "MEMFULL?": return Ack(MemoryFull ? "01" : "00");
                case "RUNS?": return Ack(Runs.Count.ToString("X"));
                case "STATUS?": return RecordReply(MemoryFull ? 0x115u : 0u);
                case "START!":
                    if (Recording) return RecordReply(0);
                    if (MemoryFull) return RecordReply(0x115);
                    StartRun(t.Length >= 3 && t[1].Equals("HEX", StringComparison.OrdinalIgnoreCase) ? FromHexText(t[2]).Trim() : string.Empty);
                    return RecordReply(0);
                case "STOP!":
                    Recording = false;
                    return RecordReply(0);
                case "RUNNUMPOINTS?":
                    {
                        int r = int.Parse(t[1]);
                        if (r < 0 || r >= Runs.Count) return Nak(ErrOutOfRange);
                        return Ack(Runs[r].NumPoints.ToString("X"));
                    }
                case "RUNH?":
                    {
                        int r = int.Parse(t[1]);
                        if (r < 0 || r >= Runs.Count) return Nak(ErrOutOfRange);
                        return Binary(RunHeader(r));
                    }
                case "RUNDATA?":
                    {
                        int r = int.Parse(t[1]), module = int.Parse(t[2]), first = int.Parse(t[3]), count = int.Parse(t[4]);
                        if (r < 0 || r >= Runs.Count || module < 0 || module >= Runs[r].Modules.Count) return Nak(ErrOutOfRange);
                        List<float> samples = Runs[r].Samples[module];
                        int available = Math.Min(Runs[r].NumPoints, samples.Count);
                        if (first < 0 || first >= available || count <= 0 || count > 255) return Nak(ErrOutOfRange);
                        count = Math.Min(count, available - first);
                        MemoryStream s = new MemoryStream();
                        s.WriteByte((byte)count);
                        for (int i = 0; i < count; i++) s.Write(BitConverter.GetBytes(samples[first + i]), 0, 4);
                        return Binary(s.ToArray());
                    }
                default: return Nak(ErrUnknownCommand);
            }
        }

        /// <summary>The gauge's own record key: starts a run (unless recording or memory is full).</summary>
        public bool PressRecord(string tag)
        {
            lock (_lock)
            {
                if (Recording || MemoryFull) return false;
                StartRun(tag ?? string.Empty);
                return true;
            }
        }

        /// <summary>The gauge's own stop key.</summary>
        public void PressStop()
        {
            lock (_lock) { Recording = false; }
        }

        private void StartRun(string tag)
        {
            GaugeRun run = new GaugeRun { Start = Now, Tag = tag, IntervalMs = LoggingIntervalMs };
            foreach (GaugeModule m in Modules.Where(x => x.Enabled))
            {
                run.Modules.Add(new GaugeModule
                {
                    Slot = m.Slot, Type = m.Type, SerialNumber = m.SerialNumber, Model = m.Model, FirmwareVersion = m.FirmwareVersion,
                    FullRange = m.FullRange, Absolute = m.Absolute, ReadingUnit = m.ReadingUnit,
                    Values = new Dictionary<string, string>(m.Values, StringComparer.OrdinalIgnoreCase)
                });
                run.Samples.Add(new List<float>());
            }
            Runs.Add(run);
            Recording = true;
            _nextSample = DateTime.Now;
        }

        private static int Seconds(DateTime t) { return (int)(t - new DateTime(1970, 1, 1)).TotalSeconds; }

        private static void Text(BinaryWriter w, string s, int size)
        {
            byte[] b = new byte[size];
            byte[] a = Encoding.ASCII.GetBytes(s ?? string.Empty);
            Array.Copy(a, b, Math.Min(a.Length, size - 1));
            w.Write(b);
        }

        /// <summary>SRunHeaderV2 (40 bytes) then one SRunHeaderModuleV2 (244 bytes) per module, Pack=1.</summary>
        private byte[] RunHeader(int index)
        {
            GaugeRun run = Runs[index];
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            w.Write((byte)run.Modules.Count);
            w.Write((byte)(index == Runs.Count - 1 && Recording ? 1 : 0));
            w.Write((short)index);
            w.Write(Seconds(run.Start));
            w.Write(run.NumPoints);
            w.Write(run.IntervalMs);
            Text(w, run.Tag, 24);
            foreach (GaugeModule m in run.Modules)
            {
                w.Write(m.FullRange);
                w.Write(FromHex(m.Get("UserS")));
                w.Write(FromHex(m.Get("UserO")));
                w.Write((ushort)m.Type);
                w.Write((byte)(m.Type == 4 ? 6 : 1));           // SensorType: Barometric / Pressure
                w.Write((byte)4);                               // SensorUnit.PSI
                w.Write((uint)Units.PSIA);                     // default unit (absolute or gauge: cStatusBits)
                w.Write(Convert.ToUInt32(m.Get("AVAILIBLEUNITS"), 16));
                Text(w, FromHexText(m.Get("MESG") ?? string.Empty), 33);
                w.Write((byte)m.Slot);
                w.Write((byte)(m.Absolute ? 1 : 0));
                w.Write((byte)0);
                for (int i = 0; i < 32; i++) w.Write((byte)3);  // precision
                Text(w, m.SerialNumber, 8);
                Text(w, m.Model, 20);
                Text(w, m.FirmwareVersion, 20);
                DateTime due = DateTime.ParseExact(m.Get("CALDUE"), "yyyy/MM/dd", CultureInfo.InvariantCulture);
                w.Write(Seconds(due));
                for (int u = 1; u <= 5; u++)
                {
                    w.Write(u == 1 ? FromHex(m.Get("UserUnitFactor1")) : 1.0f);
                    w.Write(u == 1 ? FromHex(m.Get("UserUnitOffset1")) : 0.0f);
                    Text(w, u == 1 ? FromHexText(m.Get("UserUnitName1")) : "User unit " + u, 12);
                }
            }
            w.Flush();
            return s.ToArray();
        }
        #endregion

        #region Module line control and bootloader
        private byte[] LineControl(string word, string[] t, Connection connection)
        {
            int slot = int.Parse(t[1]);
            GaugeModule m = Module(slot);
            switch (word)
            {
                case "SNSTOPC": if (m != null) m.ToPC = true; return Ack();
                case "SNSTOCHASSIS": if (m != null) { m.ToPC = false; } return Ack();
                case "PAREVEN": if (m != null) m.ParityEven = true; return Ack();
                case "PARNONE": if (m != null) m.ParityEven = false; return Ack();
                case "RSTLOW":
                case "TCKHIGH":
                case "TCKLOW": return m == null ? Nak(ErrOutOfRange) : Ack();
                case "RSTHIGH":
                    // Releasing reset with the parity set even (the entry sequence) starts the
                    // module's bootloader; with parity none (the reset sequence) its program.
                    if (m == null) return Nak(ErrOutOfRange);
                    if (m.InBootloader && !m.ParityEven) StartProgram(m);
                    m.InBootloader = m.ParityEven;
                    if (!m.InBootloader) m.BslUnlocked = false;
                    return Ack();
                case "PASSX":
                    if (m == null || !m.ToPC) return Nak(ErrBadArgument);
                    int count = int.Parse(t[2]);
                    if (count <= 0) return Nak(ErrBadArgument);
                    connection.ExpectRaw(slot, count);
                    return Ack();
                default: return Nak(ErrUnknownCommand);
            }
        }

        /// <summary>
        /// The module leaves its bootloader and runs the program in its flash: the version it then
        /// reports is the version string built into that program, and its bootloader password is
        /// the program's interrupt vector table (0xFFE0-0xFFFF), as on an MSP430.
        /// </summary>
        private static void StartProgram(GaugeModule m)
        {
            if (m.Flash.Count == 0) return;
            byte[] image = new byte[0x10000];
            for (int i = 0; i < image.Length; i++) image[i] = 0xFF;
            foreach (KeyValuePair<int, byte> b in m.Flash) if (b.Key >= 0 && b.Key < image.Length) image[b.Key] = b.Value;
            System.Text.RegularExpressions.Match version = System.Text.RegularExpressions.Regex.Match(Encoding.ASCII.GetString(image), @"R\d{6}\.\d{2}");
            if (version.Success) m.FirmwareVersion = version.Value;
            Array.Copy(image, 0xFFE0, m.Password, 0, 32);
        }

        /// <summary>Bytes sent through XSCD:PASSX to a module: its text commands, or BSL frames.</summary>
        private byte[] PassThrough(int slot, byte[] bytes)
        {
            GaugeModule m = Module(slot);
            if (m == null) return null;
            if (!m.InBootloader)
            {
                string text = Encoding.ASCII.GetString(bytes).Trim();
                if (text == "?VEX") return Encoding.ASCII.GetBytes(m.FirmwareVersion + "\r\n");
                if (text == "?PWD") return Encoding.ASCII.GetBytes(string.Concat(m.Password.Select(b => b.ToString("X2"))) + "\r\n");
                return Encoding.ASCII.GetBytes("?\r\n");
            }
            return Bsl(m, bytes);
        }

        private static bool ChecksumOk(byte[] f)
        {
            if (f.Length % 2 != 0) return false;
            byte even = 0, odd = 0;
            for (int i = 0; i < f.Length; i += 2) { even ^= f[i]; odd ^= f[i + 1]; }
            return even == 0xFF && odd == 0xFF;
        }

        private static byte[] WithChecksum(byte[] f)
        {
            byte even = 0, odd = 0;
            for (int i = 0; i < f.Length; i += 2) { even ^= f[i]; odd ^= f[i + 1]; }
            byte[] r = new byte[f.Length + 2];
            Array.Copy(f, r, f.Length);
            r[f.Length] = (byte)~even;
            r[f.Length + 1] = (byte)~odd;
            return r;
        }

        /// <summary>MSP430 bootstrap loader: sync 0x80 -> 0x90 (ACK), frames 80 CMD L1 L2 AL AH LL LH data CKL CKH.</summary>
        private byte[] Bsl(GaugeModule m, byte[] f)
        {
            byte ack = 0x90, nak = 0xA0;
            if (f.Length == 1 && f[0] == 0x80) return new[] { ack };
            if (f.Length < 10 || f[0] != 0x80 || !ChecksumOk(f)) return new[] { nak };
            int address = f[4] | (f[5] << 8);
            int length = f[6] | (f[7] << 8);
            switch (f[1])
            {
                case 0x10:   // password
                    m.BslUnlocked = f.Skip(8).Take(32).SequenceEqual(m.Password);
                    return new[] { m.BslUnlocked ? ack : nak };
                case 0x1E:   // version: family F169 at bytes 4-5, BSL version 0161 at 14-15
                    {
                        byte[] r = new byte[20];
                        r[0] = 0x80; r[1] = 0x00; r[2] = 0x10; r[3] = 0x10;
                        r[4] = 0xF1; r[5] = 0x69; r[14] = 0x01; r[15] = 0x61;
                        return WithChecksum(r);
                    }
                case 0x16:   // erase segment
                case 0x18:   // mass erase
                    if (!m.BslUnlocked) return new[] { nak };
                    foreach (int a in m.Flash.Keys.Where(a => f[1] == 0x18 || (a >= (address & ~0x1FF) && a < (address & ~0x1FF) + 0x200)).ToList()) m.Flash.Remove(a);
                    return new[] { ack };
                case 0x1C:   // erase check: bytes 6-7 hold the count + 4, high byte first
                    length = ((f[6] << 8) | f[7]) - 4;
                    for (int a = address; a < address + length; a++) if (m.Flash.ContainsKey(a) && m.Flash[a] != 0xFF) return new[] { nak };
                    return new[] { ack };
                case 0x12:   // write block
                    if (!m.BslUnlocked) return new[] { nak };
                    for (int i = 0; i < length && 8 + i < f.Length - 2; i++) m.Flash[address + i] = f[8 + i];
                    return new[] { ack };
                case 0x14:   // read block: data framed as 80 00 n n data CKL CKH
                    {
                        if (!m.BslUnlocked) return new[] { nak };
                        byte[] r = new byte[4 + length];
                        r[0] = 0x80; r[2] = (byte)length; r[3] = (byte)length;
                        for (int i = 0; i < length; i++) { byte v; r[4 + i] = m.Flash.TryGetValue(address + i, out v) ? v : (byte)0xFF; }
                        return WithChecksum(r);
                    }
                default: return new[] { nak };
            }
        }
        #endregion
    }
}
