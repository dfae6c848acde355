/*
 * Declares the nested data types the nVision chassis code works with. Run and Module are
 * serializable records of one logged run and its modules. The structs with sequential layout and
 * Pack = 1 lay out a binary block field by field with no padding, so declared order and MarshalAs
 * sizes fix each byte's position. The V1 and V2 header pairs give two layouts; V2 adds a run tag,
 * status bits, a calibration due value and five user units. Enums name sensor types, units, screen
 * IDs and record request flags, and ImageEventArgs carries an operation kind and two numbers.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using GarvoNia.Common.Communication;
using GarvoNia.Chassis.Common;


using System.Reflection;
using GarvoNia.Chassis.Common.Util;
using static GarvoNia.Common.Unit;
using GarvoNia.Common;
using GarvoNia.Modules;
using NLog;
using NLogger = NLog.Logger;

namespace GarvoNia.Chassis
{
    public partial class ChassisnVision : ChassisBase
    {
        #region Run Comprehension
        /// <summary>
        /// Run object
        /// </summary>
        [Serializable]
        public class Run
        {
            /// <summary>
            /// A new Run starts with an empty module list, an empty run tag and startTime at
            /// DateTime.MaxValue.
            /// </summary>
            public List<Module> modules = new List<Module>();
            public DateTime startTime = DateTime.MaxValue;
            public string runTag = string.Empty;

            public bool download = true;
        }

        public partial class Module
        {
            public string serialNumber = string.Empty;
            public string messageStore = string.Empty;
            public string firmwareVersion = string.Empty;
            public ModuleBase.ModuleTypes type = ModuleBase.ModuleTypes.Unknown;
            public string model = string.Empty;
            /// <summary>
            /// Sized to match the 32-byte precision array in both run header module structs.
            /// </summary>
            public byte[] precision = new byte[32]; // 32 bytes of precision data
            public DateTime calDue = DateTime.MinValue;

            /// <summary>
            /// Fills userUnits with five default RunUserUnit entries, matching the five userUnit
            /// fields of SRunHeaderModuleV2, so indexes 0..4 are valid on every new Module.
            /// </summary>
            public Module()
            {
                userUnits = new List<RunUserUnit>(5);
                for (int i = 0; i < 5; i++)
                {
                    userUnits.Add(new RunUserUnit());
                }
            }
        }

        #endregion

        #region user type Definitions
        /// <summary>
        /// With Pack = 1 the fields sit back to back: 2 + 2 + 4 + 2 + 2 = 12 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SBlockDef
        {
            public ushort m_usCRC; // CRC for block
            public short m_sBlockSize; // number of bytes in block
            public UInt32 m_dwFingerprint;
            public short m_sBlockType;
            public ushort m_usFiller;
        }
        
        /// <summary>
        /// Begins with the 12-byte SBlockDef, then three Int32 counts, four single-byte fields and
        /// three 32-bit values: 12 + 12 + 4 + 12 = 40 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SMasterBlock
        {
            public SBlockDef m_BlockDef;
            public Int32 m_nNumModules;
            public Int32 m_nNumSensors;
            public Int32 m_nNumPoints;
            public sbyte m_cPointsPerBlock;
            public sbyte m_cBlocksPerSector;
            public sbyte m_cSectorsPerCluster;
            public sbyte m_cClustersPerTrack;
            public UInt32 m_dwTimestamp;
            public Int32 m_nSubSampleInterval;
            public Int32 m_nInterval;
        }

        /// <summary>
        /// The two enum fields take the size of their underlying types; SensorType is an sbyte, so
        /// its codes must stay within -128..127.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SSensorDefBlock
        {
            public SensorType m_cSensorType;
            public Unit.Units m_cSensorUnit;
            public sbyte m_cModuleIndex;
            public sbyte m_cFiller;
            public float m_fMaxPressure;
            public float m_fUserspan;
            public float m_fZero;
        }

        /// <summary>
        /// Backed by sbyte so a value fits a one-byte field; 0x40 and 0x41 are 64 and 65.
        /// </summary>
        public enum SensorType : sbyte
        {
            Undefined = 0x00,
            Pressure = 0x01,
            Current = 0x02,
            VoltageDC = 0x03,
            Temperature = 0x04,
            Humidity = 0x05,
            Barometric = 0x06,
            SwitchTest = 0x07,
            AverageMeasurement = 0x40,
            DifferentialMeasurment = 0x41,
            // Serial and analog user sensors that the data viewer's exports name (user offset and
            // user span tags); no nVision run header uses these codes.
            Cci = -1,
            Honeywell = -2,
            UserSerial = -3,
            UserAnalog = -4
        }

        /// <summary>
        /// 16 bytes: two single bytes, an Int16 and three Int32 values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SRunHeaderV1
        {
            public byte numModules;
            public byte statusBits;
            public Int16 runNumber;
            public Int32 startTime;
            public Int32 numPoints;
            public Int32 sampleInterval;
        }

        #endregion
        #region numb
        /// <summary>
        /// With the default ANSI marshaling each char is one byte, and each ByValTStr takes
        /// SizeConst bytes including its terminating null, so szSN carries at most 7 characters.
        /// The whole block is 12 + 2 + 2 + 8 + 33 + 3 + 32 + 8 + 20 + 20 = 140 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SRunHeaderModule
        {
            public float fMaxPressure;
            public float fUserspan;
            public float fZero;
            public UInt16 moduleType;
            public char sensorType;
            public char sensorUnit;
            public UInt32 dwDefaultUnit;
            public UInt32 dwAllowedUnits;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string szMessageStore;
            public char sensorPosition;
            public char cFiller2;
            /// <summary>
            /// The 33-byte message store plus three single-byte chars end at offset 60, a multiple
            /// of four, where precision begins.
            /// </summary>
            public char cFiller3; // for required alignment
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] precision;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string szSN;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string szModel;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string szFirmwareVersion;
        }

        /// <summary>
        /// 20 bytes: two floats and a 12-byte name holding at most 11 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SRunHeaderModuleUserUnit
        {
            public float fFactor;
            public float fOffset;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
            public string szName;
        }

        /// <summary>
        /// Same first 140 bytes as SRunHeaderModule, with cStatusBits in the slot of cFiller2, then
        /// a 4-byte calDue and five 20-byte user units, 244 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SRunHeaderModuleV2
        {
            public float f1;
            public float f2;
            public float f3;
            public UInt16 moduleType;
            public char sensorType;
            public char sensorUnit;
            public UInt32 dwDefaultUnit;
            public UInt32 dwAllowedUnits;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string szMessageStore;
            public char sensorPosition;
            public char cStatusBits;
            public char cFiller3; // for required alignment
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] precision;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string szSN;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string szModel;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string szFirmwareVersion;
            public Int32 calDue;
            public SRunHeaderModuleUserUnit userUnit1;
            public SRunHeaderModuleUserUnit userUnit2;
            public SRunHeaderModuleUserUnit userUnit3;
            public SRunHeaderModuleUserUnit userUnit4;
            public SRunHeaderModuleUserUnit userUnit5;
        }

        /// <summary>
        /// The 16 bytes of SRunHeaderV1 followed by a 24-byte run tag, 40 bytes in all; the tag
        /// holds at most 23 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SRunHeaderV2
        {
            public byte numModules;
            public byte statusBits;
            public Int16 runNumber;
            public Int32 startTime;
            public Int32 numPoints;
            public Int32 sampleInterval;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
            public string runTag;
        }
        #endregion
        #region screen
        /// <summary>
        /// Byte-backed, and every value is assigned explicitly, so adding or reordering names never
        /// shifts the others.
        /// </summary>
        public enum ScreenID : byte
        {
            WID_None = 0,
            WID_SingleReadingLower = 1,
            WID_SingleReadingUpper = 2,
            WID_SingleReadingMA20Lower = 3,
            WID_SingleReadingMA20Upper = 4,
            WID_SingleGraphUpper = 5,
            WID_SingleGraphLower = 6,
            WID_DualGraphUpperLower = 7,
            WID_SingleReadingBARO = 8,

            WID_StartupWnd = 9,
            WID_DualReading = 10,
            WID_DifferentialReading = 11,

            WID_EnterCode = 12,

            WID_BlankWnd = 13,
            WID_MA20TestWnd = 14,
            WID_ChassisSettings = 15,
            WID_AreYouSure = 16,
            WID_ReplaceBatteries = 17,
            WID_EraseRuns = 18,
            WID_Message = 19,
            WID_AverageMeasurementLower = 20,
            WID_AverageMeasurementUpper = 21,
            WID_SingleGraphBARO = 22,
            WID_SingleGraphDifferential = 23,
            WID_SingleGraphAverageLower = 24,
            WID_SingleGraphAverageUpper = 25,

            WID_LowerModuleSettings = 26,
            WID_UpperModuleSettings = 27,
            WID_BAROModuleSettings = 28,
            WID_Keyboard = 29,

            WID_DualGraphBAROUpper = 30,
            WID_DualGraphBAROLower = 31,

            WID_SingleNumPointsMeasurementLower = 32,
            WID_SingleNumPointsMeasurementUpper = 33,

            /// <summary>
            /// Count of the WID_* screen IDs, one past the last of them; not a screen itself.
            /// </summary>
            WID_MAX = 34,

            // Screens of the newer screen list (firmware 12 on), numbered after the WID_* set.
            MainScreen = 35,
            CurrentConditionsScreen = 36,
            KalmanGainScreenLower = 37,
            KalmanGainScreenUpper = 38,
            MemoryScreen = 39,
            BatteryScreen = 40,
            InstantaneousRateScreen = 41,
            AveragingRateMathChNoScreen = 42,
            AveragingRateMathChAupperScreen = 43,
            AveragingRateMathChBlowerScreen = 44,
            AveragingRateMathChCexternalScreen = 45,
            AveragingRateMathChDcalculatedScreen = 46,
            LoggingProgressScreen = 47,
            PressureAveragingMathChannelsScreen = 48,
            CalibrationDueScreen = 49,
            KalmanGainMonitoringMainScreen = 50,
            KalmanGainMonitoringSecondaryScreen = 51,
            PLL = 52
        }
        #endregion
        #region sensor
        /// <summary>
        /// Values count up by one from 0, so PSI is 4, percent is 45 and PredefinedUnitsEnd is 46;
        /// inserting a name shifts every later code. This type is separate from Unit.Units, so a
        /// cast between them converts by number, not by name.
        /// </summary>
        public enum SensorUnit : sbyte
        {
            Undefined = 0x00,
            Default,
            Invalid,
            Counts,
            PSI,
            inH2O_4C,
            inH2O_60F,
            inH2O_68F,
            mmH2O_4C,
            cmH2O_4C,
            kgfcm2,
            inHg,
            mmHg,
            kPa,
            MPa,
            bar,
            mbar,
            A,
            mA,
            mA4_20Percent,
            mA10_50Percent,
            V,
            mV,
            F,
            C,
            K,
            User,
            Unavailable,
            mH2O_4C,
            ftH2O_4C,
            ftH2O_60F,
            ftH2O_68F,
            inch,
            feet,
            centimeter,
            meter,
            kgm3,
            ozin3,
            lbin3,
            lbft3,
            lbyd3,
            lbgal_imp,
            lbgal_us,
            lbbu,
            slugft3,
            percent,
            PredefinedUnitsEnd
   	    };
        #endregion
        #region comTest
        /// <summary>
        /// Counts up from 0: Pressure is 1, through Density at 7.
        /// </summary>
        public enum UnitType
        {
            Undefined = 0x00,
            Pressure,
            Current,
            Voltage,
            Temperature,
            Raw,
            Distance,
            Density
        }
        #endregion

        #region command

        /// <summary>
        /// Pairs a command string with a sleep time; the constructor stores both unchanged.
        /// </summary>
        private struct COMMANDSTEP
        {
            public string Command;
            public int SleepTime;

            public COMMANDSTEP(string command, int sleepTime)
            {
                this.Command = command;
                this.SleepTime = sleepTime;
            }
        }

        #endregion

        /// <summary>
        /// Status, Value and Limit are set only by the constructor, which doesn't check that Value
        /// stays within Limit.
        /// </summary>
        public class ImageEventArgs : System.EventArgs
        {
            public enum ImageEventType
            {
                Unknown,
                ReadDiagInfo,
                ReadFlash,
                ReadEE,
                ReadNVRAM,
                EraseFlash,
                WriteFlash,
                WriteEE,
                WriteNVRAM
            }
            private ImageEventType _status;
            private uint _value;
            private uint _limit;

            public ImageEventArgs(ImageEventType status, uint value, uint limit)
            {
                this._status = status;
                this._value = value;
                this._limit = limit;
            }

            // readonly since only need to be set once
            public ImageEventType Status { get { return this._status; } }
            public uint Value { get { return this._value; } }
            public uint Limit { get { return this._limit; } }
        }

        public delegate void ImageEventHandler(object sender, ImageEventArgs e);

        public delegate void UploadRunsEventHandler(object sender, UploadRunsEvent e);

        /// <summary>
        /// [Flags] with one distinct bit per member, so results combine with |, e.g. ok | recording
        /// = 0x0006, and are tested with &amp; or HasFlag; no_flag is 0 and matches no bit.
        /// </summary>
        [Flags]
        public enum RecordRequestResult : int
        {
            no_flag = 0x0000,
            invalid_result = 0x0001,
            ok = 0x0002,
            recording = 0x0004,
            erasing_in_progress = 0x0008,
            complete_operation = 0x0010,
            please_wait = 0x0020,
            memory_full = 0x0040,
            replace_batteries = 0x0080
        }
    }
}
