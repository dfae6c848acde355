/*
 * Wraps a native ARM flash-programming library through P/Invoke so managed code can connect to an
 * NXP LPC microcontroller over a serial port, erase it and program it from a hex file, read its
 * signature and boot vector status, send raw commands and reset it. Each native call returns a
 * pointer to an SResults block, which is copied into a managed struct and judged by Succeeded.
 * Connect must come first: it fills a packed options struct and retries the native connect, and on
 * success it keeps a process-wide mutex until Disconnect releases it. Program reads the hex file's
 * address range so the native progress callback can be turned into a percentage on the
 * ProgressChanged event.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

using GarvoNia.Common.Util;

namespace GarvoNia.Common.Util
{
    public class FlashMagic
    {
        /// <summary>
        /// Chip models passed unchanged as int in SConnectOptions.selecteddevice; Connect uses
        /// LPC2468 when no device is given.
        /// </summary>
        public enum Device
        {
            LPC2129 = 1000,		// NXP LPC2129
            LPC2194 = 1001,		// NXP LPC2194
            LPC2292 = 1002,		// NXP LPC2292
            LPC2294 = 1003,		// NXP LPC2294
            LPC2119 = 1004,		// NXP LPC2119
            LPC2101 = 1005,		// NXP LPC2101
            LPC2102 = 1006,		// NXP LPC2102
            LPC2103 = 1007,		// NXP LPC2103
            LPC2104 = 1008,		// NXP LPC2104
            LPC2105 = 1009,		// NXP LPC2105
            LPC2106 = 1010,		// NXP LPC2106
            LPC2114 = 1011,		// NXP LPC2114
            LPC2124 = 1012,		// NXP LPC2124
            LPC2212 = 1013,		// NXP LPC2212
            LPC2214 = 1014,		// NXP LPC2214
            LPC2131 = 1015,		// NXP LPC2131
            LPC2132 = 1016,		// NXP LPC2132
            LPC2134 = 1017,		// NXP LPC2134
            LPC2136 = 1018,		// NXP LPC2136
            LPC2138 = 1019,		// NXP LPC2138
            LPC2141 = 1020,		// NXP LPC2141
            LPC2142 = 1021,		// NXP LPC2142
            LPC2144 = 1022,		// NXP LPC2144
            LPC2146 = 1023,		// NXP LPC2146
            LPC2148 = 1024,		// NXP LPC2148
            LPC2210 = 1025,		// NXP LPC2210
            LPC2220 = 1026,		// NXP LPC2220
            LPC2290 = 1027,		// NXP LPC2290
            LPC2364 = 1028,		// NXP LPC2364
            LPC2366 = 1029,		// NXP LPC2366
            LPC2368 = 1030,		// NXP LPC2368
            LPC2378 = 1031,		// NXP LPC2378
            LPC2468 = 1032,		// NXP LPC2468
            LPC2109 = 1033,		// NXP LPC2109		
            LPC2365 = 1034,		// NXP LPC2365		
            LPC2367 = 1035,		// NXP LPC2367		
            LPC2377 = 1036,		// NXP LPC2377		
            LPC2387 = 1037,		// NXP LPC2387		
            LPC2388 = 1038,		// NXP LPC2388		
            LPC2458 = 1039,		// NXP LPC2458		
            LPC2478 = 1040,		// NXP LPC2478		
            LPC2361 = 1041,		// NXP LPC2361		
        };

        /// <summary>
        /// Status codes read from the first 4 bytes of each native result block; Succeeded counts
        /// only the three OK values as success.
        /// </summary>
        public enum Result
        {
            OK = 1,
            OK_BLANK = 2,
            OK_NOTBLANK = 3,

            ERROR = -1,
            ERROR_PORT = -2,
            ERROR_BAUDRATE = -3,
            ERROR_AUTOBAUD = -4,
            ERROR_INVALID_PARAMS = -5,
            ERROR_UNKNOWN_DEVICE = -6,
            ERROR_CONNECT = -7,
            ERROR_READ = -8,
            ERROR_FILE = -9,
            ERROR_PROGRAM = -10,
            ERROR_HEX_CHECKSUM = -11,
            ERROR_CHECKSUMS = -12,
            ERROR_GENERATE_CHECKSUMS = 13,
            ERROR_FILL = -14,
            ERROR_OPEN = -15,
            ERROR_UNSUPPORTED = -16,
            ERROR_VERIFY = -17,
            ERROR_CMD = -18,
            ERROR_ALLOCATION = -19,
            ERROR_CANCELLED = -20,
            ERROR_SECURITY = -21,
            ERROR_NACK = -22,
            ERROR_JIT = -23,
            ERROR_PASSWORD = -24,
            ERROR_ALREADYAUTOBAUDED = -25
        };

        /// <summary>
        /// Reset() uses FM_RESET; callers reach FM_EXECUTE through Reset(ResetType, uint), which
        /// passes the value straight to the native reset.
        /// </summary>
        public enum ResetType
        {
            FM_RESET = 0,
            FM_EXECUTE = 1
        };

        public enum State
        {
            START = 1,
            ERROR = 2,
            SUCCESS = 3,
        };

        enum InterfaceType
        {
            NONE = 0,
            NXPBRIDGE = 1,
            FDIUSBICPLPC9XX = 2,
            FDIUSBDONGLE = 3,
            FDIUSBICP80C51ISP = 4,
            FDIUSBICPLPC2K = 5,
        };

        enum HardwareConfig
        {
            HWNONE = 0,
            HWBOOTEXEC = 1,
            HWBOOTEXECRTS = 2,
            HWASSERT = 3,
            HWKEILMCB900 = 4,
        };

        enum ProgrammingOptions
        {
            NONE = 0,
            CODEREADPROTECTION = 1,
        };

        /// <summary>
        /// Each member is its position plus one, so ERASING_BLOCK is 1 and JIT_COMPLETE is 9;
        /// Callback receives it but computes progress from the address value alone.
        /// </summary>
        enum CallbackStatus
        {
            ERASING_BLOCK = 0+1,
            ERASING_DEVICE = 1+1,
            PROGRAMMING = 2+1,
            CHECKSUMS = 3+1,
            FILLING_MEMORY = 4+1,
            VERIFYING = 5+1,
            READING = 6+1,
            ERASING_PAGE = 7+1,
            JIT_COMPLETE = 8+1
        };

        /// <summary>
        /// Both Program and Erase pass FM_DEVICE with a block count of 0.
        /// </summary>
        enum EraseMode
        {
            FM_BLOCKS = -1,		// Erase needed blocks
            FM_NEEDED = -2,		// Erase needed sectors
            FM_DEVICE = -3,		// Erase entire flash device
        };

        enum FinishingOptions
        {
            NORMAL = 0,
            RETAINBVSB = 1,
        }

        /// <summary>
        /// Pack = 1 removes padding, so the struct is 8 + 12×4 + 1 = 57 bytes, the size Connect
        /// passes with it; field order and types fix the layout the native connect reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        struct SConnectOptions
        {
            public double osc;
            public int port;
            public int baudrate;
            public Device selecteddevice;
            public int highspeed;
            public int clocks;
            public int halfduplex;
            public HardwareConfig hwconfig;
            public int hwt1;
            public int hwt2;
            public byte i2caddr;
            public int maxbaudrate;
            public int usingicp;
            public InterfaceType interfacetype;
        };

        /// <summary>
        /// Layout of the block each native call returns: a 4-byte result, 60 raw data bytes and a
        /// 400-character ANSI string, 464 bytes in all, copied into managed memory by
        /// Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        public struct SResults
        {
            [MarshalAs(UnmanagedType.I4)]
            public Result result;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
            public Byte[] data;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 400)]
            public String details;
        };

        /// <summary>
        /// Carries a fractional percentage; the base int ProgressPercentage is set to 0, so only
        /// code that reads through this type sees the real value.
        /// </summary>
        public class CEProgressChangedEventArgs : ProgressChangedEventArgs
        {
            private float _progressPercentage;

            /// <summary>
            /// Hides the base property with new, so a handler that reads the args as
            /// ProgressChangedEventArgs gets 0.
            /// </summary>
            public new float ProgressPercentage
            {
                get { return this._progressPercentage; }
            }

            public CEProgressChangedEventArgs(float progressPercentage, object userState) : base(0, userState)
            {
                this._progressPercentage = progressPercentage;
            }
        }

        public delegate void CEProgressChangedEventHandler(object sender, CEProgressChangedEventArgs e);
        
        /// <summary>
        /// Signature the native program call invokes with cdecl while it works; Callback is the
        /// only method wrapped in it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int ProgressCallback(CallbackStatus status, uint value, uint value2, IntPtr callbackParam);

        /// <summary>
        /// User object from Program, passed as userState to each progress event; set just before
        /// the native program call and cleared after it returns.
        /// </summary>
        private object _state = null;

        /// <summary>
        /// Turns the current address into a percentage of the hex file's range. Example: base
        /// 0x1000, max 0x3000, value 0x2000 gives (8192 - 4096) / 8192 × 100 = 50. It returns 1
        /// every time, whatever the event handlers do.
        /// </summary>
        private int Callback(CallbackStatus status, uint value, uint value2, IntPtr callbackParam)
        {
            int Result = 1;

            // value is uint and _baseAddress is int, so the subtraction is done in long, and a
            // value below the base gives a negative percentage rather than wrapping.
            CEProgressChangedEventArgs e = new CEProgressChangedEventArgs((((value - _baseAddress) / (float)(_maxAddress - _baseAddress)) * 100), _state);

            if (ProgressChanged != null)
            {
                ProgressChanged(this, e);
            }

            return Result;
        }

        /// <summary>
        /// Each import returns a pointer to an SResults block that the wrapper methods copy with
        /// Marshal.PtrToStructure.
        /// </summary>
        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_connect(ref SConnectOptions options, int optionssize);

        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_disconnect();

        /// <summary>
        /// hexFile is marshalled as an ANSI C string; Program passes 0 for checksums and fill, 1
        /// for protectisp, null JIT pointers and a 0 timeout.
        /// </summary>
        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern System.IntPtr _fm_program(
            [MarshalAs(UnmanagedType.LPStr)]String hexFile,
            int checksums,          // Address of length
            int fill,
            byte fillbyte,
            int protectisp,
            IntPtr jitcmd,
            IntPtr jitoptions,
            int jittimeout,
            FinishingOptions finishopt,
            ProgrammingOptions options,
            ProgressCallback progress,
            IntPtr callbackparam
        );

        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_read_signature();

        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_read_boot_vector_status_byte();

        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_reset(ResetType type, UInt32 address, UInt32 options);

        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_version();

        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_erase(EraseMode mode, UInt32 blocks, int protectISP, ProgressCallback progress, IntPtr callbackparam,
            [MarshalAs(UnmanagedType.LPStr)]String hexFile);

        /// <summary>
        /// buffer is sent as an ANSI C string together with the count the caller supplies.
        /// </summary>
        [DllImport("FlashMagicARM.dll", BestFitMapping = false, CharSet = CharSet.Ansi, ExactSpelling = false,
        CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)] 
        private static extern System.IntPtr _fm_raw_transmit(
            [MarshalAs(UnmanagedType.LPStr)]String buffer,
            UInt32 bytesToWrite);

        private int _comPort;
        /// <summary>
        /// Address range of the last hex file read by Program; Callback divides by the difference
        /// between these two values.
        /// </summary>
        private int _baseAddress;
        private int _maxAddress;
        private Device _device = Device.LPC2468;
        private string _version = string.Empty;
        /// <summary>
        /// True after a native connect succeeds and false after Disconnect; ReadSignature,
        /// ReadBootVectorStatusByte and Program return ERROR_CONNECT while it is false.
        /// </summary>
        private bool _connected;

        /// <summary>
        /// Static, so one mutex serialises connections for every FlashMagic instance in the
        /// process; a successful Connect keeps owning it until Disconnect.
        /// </summary>
        static Mutex _mutex = new Mutex();

        /// <summary>
        /// Uses LPC2468, then the 230400 baud default of the next overload.
        /// </summary>
        public SResults Connect(string strCOMPort)
        {
            return Connect(strCOMPort, Device.LPC2468);
        }

        public SResults Connect(string strCOMPort, Device device)
        {
            return Connect(strCOMPort, device, 230400);
        }

        public SResults Connect(string strCOMPort, Device device, int baudRate)
        {
            SResults results = new SResults();

            int nCOMPort = 0;

            // Example: "COM3" or "com3" gives 3, "7" gives 7 in the last branch, and "host:5000"
            // or a dotted name gives -1; Convert.ToInt32 throws FormatException for text that is
            // not a number.
            if (strCOMPort.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
            {
                nCOMPort = Convert.ToInt32(strCOMPort.Substring(3));
            }
            else if (strCOMPort.Contains(":") || strCOMPort.Contains("."))
            {
                // This will be either a network address and port
                // or a named pipe
                nCOMPort = -1;
            }
            else
            {
                nCOMPort = Convert.ToInt32(strCOMPort);
            }

            // -1 returns ERROR without touching the native library or the mutex.
            if (nCOMPort != -1)
            {
                results = Connect(nCOMPort, device, baudRate);
            }
            else
            {
                results.result = Result.ERROR;
            }

            return results;
        }

        public SResults Connect(int nComPort, Device device, int baudRate)
        {
            _comPort = nComPort;
            _device = device;

            // C# requires every field of this local struct to be assigned before it is passed by
            // ref, so each SConnectOptions member must stay set below.
            SConnectOptions options;

            options.osc = 12;
            options.port = nComPort;
            options.baudrate = baudRate;
            options.selecteddevice = device;
            options.highspeed = 0;
            options.clocks = 0;
            options.halfduplex = 0;
            options.hwconfig = HardwareConfig.HWBOOTEXEC;
            options.hwt1 = 100;
            options.hwt2 = 100;
            options.i2caddr = 0;
            options.maxbaudrate = 230400;
            options.interfacetype = InterfaceType.NONE;
            options.usingicp = 0;

            SResults results = new SResults();
            results.result = Result.ERROR;

            // Waits up to 20 seconds for another connection to end; on timeout it returns ERROR
            // without calling the native library.
            if (_mutex.WaitOne(20000, false))
            {
                try
                {
                    // At times, immediately after opening the port, the FlashMagic() function would fail, but retrying 
                    // after just a few ms seemed to work, so we just repeat the connect a few times.
                    for (int i = 0; i < 3; i++)
                    {
                        // Marshal.SizeOf gives the packed 57-byte size here, matching the layout
                        // declared on SConnectOptions.
                        results = (SResults)System.Runtime.InteropServices.Marshal.PtrToStructure(_fm_connect(ref options, System.Runtime.InteropServices.Marshal.SizeOf(options)),
                            typeof(GarvoNia.Common.Util.FlashMagic.SResults));

                        if (Succeeded(results))
                        {
                            _connected = true;
                            // The version read replaces results, so a failure here is what the
                            // caller gets back, and the finally block releases the mutex even
                            // though _connected is already true.
                            results = (SResults)System.Runtime.InteropServices.Marshal.PtrToStructure(_fm_version(), typeof(GarvoNia.Common.Util.FlashMagic.SResults));
                            if (!Succeeded(results))
                                break; // I don't know what error could occur here, but we really shouldn't keep trying if this call fails.
                            _version = results.details;
                            break;
                        }

                        if (results.result == Result.ERROR_PORT || results.result == Result.ERROR_CMD)
                            break; // These results indicate the GatewayForCM3 executable isn't running, or that the
                                   // FlashMagic DLL is messed up.  There's no need to repeatedly retry in both situations.

                        System.Threading.Thread.Sleep(25);
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
                finally
                {
                    // On success the mutex stays owned by this thread; Disconnect on the same
                    // thread can acquire it again because a Mutex is reentrant for its owner.
                    if (!Succeeded(results))
                        _mutex.ReleaseMutex();
                }
            }

            return results;
        }

        public SResults Disconnect()
        {
            SResults results = new SResults();
            results.result = Result.ERROR;

            if (_connected)
            {
                // Waits only 1 ms; if another thread holds the mutex, ERROR is returned and the
                // connection stays open.
                if (_mutex.WaitOne(1, false))
                {
                    try
                    {
                        results = (SResults)Marshal.PtrToStructure(_fm_disconnect(), typeof(GarvoNia.Common.Util.FlashMagic.SResults));
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError(ex.Message);
                    }
                    finally
                    {
                        _mutex.ReleaseMutex();
                        // Connect keeps the mutex only when it fully succeeded; after a failed
                        // version read it was already released there.
                        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
                        // _connected is cleared even when the native disconnect failed or threw.
                        _connected = false;
                    }
                }
            }

            return results;
        }

        public SResults Program(string hexFile, object state)
        {
            return Program(hexFile, state, true);
        }

        /// <summary>
        /// int.MinValue until a Program call has read a hex file; afterwards it is the start
        /// address reported by HEXFileReader.
        /// </summary>
        public int StartAddress
        {
            get
            {
                return _startAddress;
            }
        }

        int _startAddress = int.MinValue;

        /// <summary>
        /// Reads the hex file first so Callback has an address range, optionally erases the whole
        /// device, then programs the file with a progress callback. Returns ERROR_CONNECT when not
        /// connected, or when an exception such as a failed hex read is thrown before the native
        /// result is read.
        /// </summary>
        public SResults Program(string hexFile, object state, bool erase)
        {
            SResults results = new SResults();
            results.result = Result.ERROR_CONNECT;

            if (_connected)
            {
                try
                {
                    // Open the hex file
                    HEXFileReader hex = new HEXFileReader();
                    hex.Read(hexFile);
                    _baseAddress = hex.BaseAddress;
                    _maxAddress = hex.MaxAddress;
                    _startAddress = hex.StartAddress;

                    if (erase)
                    {
                        // Erase the device
                        IntPtr resultsPointer = _fm_erase(EraseMode.FM_DEVICE, 0, 0, null, IntPtr.Zero, String.Empty);
                    }

                    // The delegate is created per call and handed to the native code for the
                    // length of _fm_program.
                    ProgressCallback callback = new ProgressCallback(Callback);
                    _state = state;
                    IntPtr p = _fm_program(hexFile, 0, 0, 0, 1, IntPtr.Zero, IntPtr.Zero, 0, FinishingOptions.NORMAL, ProgrammingOptions.NONE, callback, IntPtr.Zero);
                    results = (SResults)Marshal.PtrToStructure(p, typeof(GarvoNia.Common.Util.FlashMagic.SResults));
                    _state = null;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
            }

            return results;
        }

        public SResults Erase()
        {
            // Unlike Program, this does not check _connected or catch exceptions.
            return (SResults)Marshal.PtrToStructure(_fm_erase(EraseMode.FM_DEVICE, 0, 0, null, IntPtr.Zero, String.Empty), typeof(GarvoNia.Common.Util.FlashMagic.SResults));
        }

        /// <summary>
        /// Example: OK_BLANK returns true; ERROR_PORT or any value not listed here returns false.
        /// </summary>
        public static bool Succeeded(SResults results)
        {
            bool bSuccess = false;

            switch (results.result)
            {
                case Result.OK:
                case Result.OK_BLANK:
                case Result.OK_NOTBLANK:
                    bSuccess = true;
                    break;
                default:
                    bSuccess = false;
                    break;
            }

            return bSuccess;
        }

        /// <summary>
        /// Returns ERROR_CONNECT when not connected or when copying the native result throws.
        /// </summary>
        public SResults ReadSignature()
        {
            SResults results = new SResults();
            results.result = Result.ERROR_CONNECT;

            if (_connected)
            {
                try
                {
                    results = (SResults)Marshal.PtrToStructure(_fm_read_signature(), typeof(GarvoNia.Common.Util.FlashMagic.SResults));
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
            }

            return results;
        }

        /// <summary>
        /// Same pattern as ReadSignature, using the native boot vector status read.
        /// </summary>
        public SResults ReadBootVectorStatusByte()
        {
            SResults results = new SResults();
            results.result = Result.ERROR_CONNECT;

            if (_connected)
            {
                try
                {
                    results = (SResults)Marshal.PtrToStructure(_fm_read_boot_vector_status_byte(), typeof(GarvoNia.Common.Util.FlashMagic.SResults));
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }
            }

            return results;
        }

        public SResults RawTransmit(String command)
        {
            // command.Length counts chars; ANSI marshalling gives one byte per char for plain
            // ASCII text, so the count then matches the bytes sent. There is no _connected check
            // here.
            return (SResults)Marshal.PtrToStructure(_fm_raw_transmit( command, (uint)command.Length), typeof(GarvoNia.Common.Util.FlashMagic.SResults));
        }

        /// <summary>
        /// Raised from Callback during Program only; Erase passes no callback.
        /// </summary>
        public event CEProgressChangedEventHandler ProgressChanged;

        public void Reset()
        {
            Reset(ResetType.FM_RESET, 0);
        }

        /// <summary>
        /// The native result pointer is discarded, so a failed reset is not reported; the options
        /// argument is always 0.
        /// </summary>
        public void Reset(ResetType resetType, uint address)
        {
            _fm_reset(resetType, address, 0);
        }
    }
}
