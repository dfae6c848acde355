using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Management;
using System.Threading;
using System.Diagnostics;
using NLog;
using System.Drawing;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using System.Text.RegularExpressions;
using GarvoNia.Chassis.Common;
using GarvoNia.Common.Util;

namespace GarvoNia.Chassis
{
	public class ChassisAtmelSAM4S : ChassisBase
	{
		#region Private members

		static readonly Regex s_regAtmelCOMName = new Regex(".*(?:at91).*(?:usb).*(?:converter)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		// All AT91 devices seem to have Vendor ID: 03EB and Product ID: 6124
		public static readonly Regex RegEx_AtmelVIDPID = new Regex("VID.?03EB.*PID.?6124", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		static readonly Regex s_regNormalModeReply = new Regex(@"[\n|\r]{1,2}", RegexOptions.Compiled);

		private ManualResetEvent resetEvent;

		const uint kSAM4SFlashAddress = 0x00400000;
		const uint kFirmwareOffset = 0xD0;
		const ushort kFirmwareLength = 16;

		NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

		const uint APPLET_EXECUTE_ADDRESS = 0x20000800;
		const uint APPLET_COMMAND_ADDRESS = 0x20000840;
		const uint APPLET_STATUS_ADDRESS = 0x20000844;
		const uint APPLET_PARAM1_ADDRESS = 0x20000848;
		const uint APPLET_PARAM2_ADDRESS = 0x2000084C;
		const uint APPLET_PARAM3_ADDRESS = 0x20000850;
		readonly uint[] kParamAddresses = { APPLET_PARAM1_ADDRESS, APPLET_PARAM2_ADDRESS, APPLET_PARAM3_ADDRESS };

		const uint kSendBlockSize = 65536; // Data to send to AT91 RAM should be multiple of 64KB(65536 bytes).

		readonly string[] kAppletNames = { "lowlevelinit", "flash", "nandflash" };

		uint _RAMBufferAddress;
		uint _RAMBufferSize;

		readonly Guid _guid = Guid.NewGuid();

		public enum ARCH
		{
			AT91SAM9xx = 0x19,
			AT91SAM9XExx = 0x29,
			AT91x34 = 0x34,
			CAP7 = 0x37,
			CAP9 = 0x39,
			CAP11 = 0x3B,
			CM4P = 0x3C,
			AT91x40 = 0x40,
			AT91x42 = 0x42,
			AT91x55 = 0x55,
			AT91SAM7Axx = 0x60,
			AT91SAM7AQxx = 0x61,
			AT91x63 = 0x63,
			SAM4CxxC = 0x64,           ///< (ARCH) Cortex-M4 w/ FPU
			SAM4MxxC = 0x65,
			AT91SAM7Sxx = 0x70,
			AT91SAM7XCxx = 0x71,
			AT91SAM7SExx = 0x72,
			AT91SAM7Lxx = 0x73,
			AT91SAM7Xxx = 0x75,
			AT91SAM7SLxx = 0x76,
			SAM3UxC = 0x80,            ///< (ARCH) Cortex-M3
			SAM3UxE = 0x81,            ///< (ARCH) Cortex-M3
			SAM3AxC = 0x83,            ///< (ARCH) Cortex-M3
			SAM3XxC = 0x84,            ///< (ARCH) Cortex-M3
			SAM3XxE = 0x85,            ///< (ARCH) Cortex-M3
			SAM3XxG = 0x86,            ///< (ARCH) Cortex-M3
			SAM4SxA = 0x88,            ///< (ARCH) Cortex-M4 w/ FPU
			SAM4SxB = 0x89,            ///< (ARCH) Cortex-M4 w/ FPU
			SAM4SxC = 0x8A,            ///< (ARCH) Cortex-M4 w/ FPU
			AT91x92 = 0x92,
			SAM3NxA = 0x93,            ///< (ARCH) Cortex-M3
			SAM3NxB = 0x94,            ///< (ARCH) Cortex-M3
			SAM3NxC = 0x95,            ///< (ARCH) Cortex-M3
			SAM4SDxA = 0x98,           ///< (ARCH) Cortex-M4 w/ FPU
			SAM4SDxB = 0x99,           ///< (ARCH) Cortex-M4 w/ FPU
			SAM4SDxC = 0x9A,           ///< (ARCH) Cortex-M4 w/ FPU
			SAM5A = 0xA5,
			SAM4LxA = 0xB0,            ///< (ARCH) Cortex-M4 w/ FPU
			SAM4LxB = 0xB1,            ///< (ARCH) Cortex-M4 w/ FPU
			SAM4LxC = 0xB2,            ///< (ARCH) Cortex-M4 w/ FPU
			AT75Cxx = 0xF0
		}
		public enum NVPSIZ
		{
			NONE = 0x0,                /**< Reserved (SAM4S) */
			_8K = 0x1,                 /**< 8 kB (SAM3U,SAM4E,SAM4C,SAM4S) */
			_16K = 0x2,                /**< 16 kB (SAM3N,SAM4E,SAM4L,SAM4C,SAM4S) */
			_32K = 0x3,                /**< 32 kB (SAM3N,SAM3U,SAM4L,SAM4C,SAM4S) */
			Reserved1 = 0x4,           /**< Reserved (SAM4S) */
			_64K = 0x5,                /**< 64 kB (SAM3N,SAM4L,SAM4S) */
			Reserved2 = 0x6,           /**< Reserved (SAM4S) */
			_128K = 0x7,               /**< 128 kB (SAM3N,SAM4L,SAM4S) */
			Reserved3 = 0x8,           /**< Reserved (SAM4S) */
			_256K = 0x9,               /**< 256 kB (SAM3N,SAM3S,SAM3U,SAM4E,SAM4N,SAM4S,SAM4L) */
			_512K = 0xA,               /**< 512 kB (SAM3N,SAM3S,SAM3U,SAM3X,SAM3A,SAM4E,SAM4N,SAM4S,SAM4L) */
			Reserved4 = 0xB,           /**< Reserved (SAM4S) */
			_1024K = 0xC,              /**< 1024 kB (SAM3S,SAM3X,SAM3A,SAM4E,SAM4S) */
			Reserved5 = 0xD,           /**< Reserved (SAM4S) */
			_2048K = 0xE,              /**< 2048 kB (SAM3X,SAM3A,SAM4E,SAM4S) */
			Reserved6 = 0xF            /**< Reserved */
		}
		public enum NVPSIZ2
		{
			NONE = 0x0,                /**< No second non-volatile memory */
			_8K = 0x1,                 /**< 8 kB second non-volatile memory (SAM3SD8/SAM4SD16/SAM4SA16) */
			_16K = 0x2,                /**< 16 kB second non-volatile memory */
			_32K = 0x3,                /**< 32 kB second non-volatile memory */
			Reserved1 = 0x4,           /**< Reserved */
			_64K = 0x5,                /**< 64 kB second non-volatile memory */
			_Reserved2 = 0x6,          /**< Reserved */
			_128K = 0x7,               /**< 128 kB second non-volatile memory */
			Reserved3 = 0x8,           /**< Reserved */
			_256K = 0x9,               /**< 256 kB second non-volatile memory (SAM4S) */
			_512K = 0xA,               /**< 512 kB second non-volatile memory */
			Reserved4 = 0xB,           /**< Reserved */
			_1024K = 0xC,              /**< 1024 kB second non-volatile memory (SAM4S) */
			Reserved5 = 0xD,           /**< Reserved (SAM4S) */
			_2048K = 0xE,              /**< 2048 kB second non-volatile memory (SAM4S) */
			Reserved6 = 0xF            /**< Reserved */
		}
		public enum NVPTYP
		{
			ROM = 0x0,                 /**< ROM */
			ROMLESS = 0x1,             /**< ROM-less or on-chip Flash */
			SRAM = 0x4,                /**< SRAM emulating ROM */
			FLASH = 0x2,               /**< Embedded Flash Memory */
			ROM_FLASH = 0x3            /**< ROM and Embedded Flash Memory NVPSIZ is ROM size, NVPSIZ2 is Flash size  */
		}
		public enum SRAMSIZ
		{
			_48K = 0x0,                /**< 48 kB (SAM3XxA,SAM3NxA,SAM4SxA,SAM3UxC,SAM4CxA), or 24KB (internal ROM - XMC) */
			_192K = 0x1,               /**< 192 kB (SAM4CxB,SAM4CxC) */
			_2K = 0x2,                 /**< 2 kB */
			_6K = 0x3,                 /**< 6 kB */
			_24K = 0x4,                /**< 24 kB */
			_4K = 0x5,                 /**< 4 kB */
			_80K = 0x6,                /**< 80 kB  (SAM4C) */
			_160K = 0x7,               /**< 160 kB (SAM4S16) */
			_8K = 0x8,                 /**< 8 kB   (SAM4S8) */
			_16K = 0x9,                /**< 16 kB (SAM3XxB,SAM3NxB,SAM3SxA,SAM3UxE,SAM4SxB) */
			_32K = 0xA,                /**< 32 kB */
			_64K = 0xB,                /**< 64 kB (SAM3XxC,SAM3NxC,SAM3SxB,SAM3SxC, SAM3UxE,SAM4SxC,SAM4LxA,SAM4LxB,SAM4LxC,SAM4CxA,SAM4SDxA) */
			_128K = 0xC                /**< 128 kB (SAM4SD32/SAM4S32, SAM4SA16/SAM4SD16) */
		}
		public enum EPROC
		{
			ARM946ES = 1,              /**< ARM946E-S */
			ARM7TDMI = 2,              /**< ARM7TDMI */
			CM3 = 3,                   /**< Cortex-M3 */
			ARM920T = 4,               /**< ARM920T */
			ARM926EJS = 5,             /**< ARM926EJ-S */
			CA5 = 6,                   /**< Cortex-A5 */
			CM4 = 7                    /**< Cortex-M4 */
		}
		private enum SAMBAApplet
		{
			LOW_LEVEL_INIT = 0,   /** Low Level Init */
			FLASH = 1,            /** Flash Applet */
			NAND_FLASH = 2        /** NAND-Flash Applet */
		}
		private enum AppletCommands
		{
			APPLET_CMD_INIT = 0,                 /** Initialize device(s) */
			APPLET_CMD_FULL_ERASE,               /** Full erase memory */
			APPLET_CMD_WRITE,                    /** Write memory */
			APPLET_CMD_READ,                     /** Read memory */
			APPLET_CMD_LOCK,                     /** Lock memory region */
			APPLET_CMD_UNLOCK,                   /** Unlock memory region */
			APPLET_CMD_GPNVM,                    /** Configure Gpnvm */
			APPLET_CMD_SECURITY,                 /** Set Security Bit */
			APPLET_CMD_BUFFER_ERASE,             /** Erase Buffer */
			APPLET_CMD_BINARY_PAGE,              /** Get binary page */
			APPLET_CMD_LIST_BAD_BLOCKS = 16,     /** List bad blocks */
			APPLET_CMD_TAG_BLOCK,                /** Tag a block as bad */
			APPLET_CMD_READ_UNIQUE_ID,           /** Read Unique ID */
			APPLET_CMD_ERASE_BLOCKS,
			APPLET_CMD_BATCH_ERASE,              /** Erase some blocks */
		}
		private enum AppletStatus
		{
			APPLET_SUCCESS = 0,                  /** Success */
			APPLET_DEV_UNKNOWN,                  /** Device unknown */
			APPLET_WRITE_FAIL,                   /** Write operation failed */
			APPLET_READ_FAIL,                    /** Read operation failed */
			APPLET_PROTECT_FAIL,                 /** Write operation failed */
			APPLET_UNPROTECT_FAIL,               /** Read operation failed */
			APPLET_ERASE_FAIL,                   /** Erase operation failed */
			APPLET_NO_DEV,                       /** No device found */
			APPLET_ALIGN_ERROR,                  /** Alignment */
			APPLET_BAD_BLOCK,                    /** Bad block */
			// This one isn't from SAM-BA. It means there was a problem has occurred (usually time-out).
			APPLET_FAIL = 15
		}
		private enum AppletInitMode
		{
			EK_MODE = 0,                         /** Default WinARM Start-up */
			USER_DEFINED_CRYSTAL = 1,            /** Init frequency transmitted as UInt32 */
			BYASS_MODE = 2                       /** Even if Start_up seems unsafe the WinARM Start-up is disabled and V71 is on 12 MHz fast RC Oscillator*/
		}
		private enum ApplicationComLinks
		{
			USB_COM_TYPE = 0,                    /** USB Rx/Tx Link */
			DBGU_COM_TYPE = 1,                   /** DBGU Rx/Tx Link (limited to details messages only) */
			JTAG_COM_TYPE = 2                    /** Communication through JTAG */
		}
		private enum AppletTraceLevel
		{
			TRACE_LEVEL_NO_TRACE = 0,            /** No trace */
			TRACE_LEVEL_FATAL,                   /** Fatal Error: Applet does not operate nymore */
			TRACE_LEVEL_ERROR,                   /** Non Fatal Error: Applet can still performs operation despite this error */
			TRACE_LEVEL_WARNING,                 /** Warning, something wrong happen but it is not a failure for the applet */
			TRACE_LEVEL_INFO,                    /** Information */
			TRACE_LEVEL_DEBUG                    /** Debug information */
		}

		#endregion // Private members

		public static bool Identify(ref CommBase comm, out ChassisBase.ChassisState state)
		{
			state = ChassisBase.ChassisState.Unknown;

			string portName = (comm.PortName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
			// Backslashes and quotes in the port name are escaped first so the WQL string literal
			// stays well formed.
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT Name, PNPDeviceID FROM Win32_SerialPort WHERE DeviceID = \"" + portName + "\"");
			// Only the first matching port is checked. If no port matches, FirstOrDefault yields
			// false.
			bool bIsConnected = (from ManagementObject queryObj in searcher.Get().Cast<ManagementObject>()
									select (s_regAtmelCOMName.IsMatch((string)queryObj["Name"]) && RegEx_AtmelVIDPID.IsMatch((string)queryObj["PNPDeviceID"]))).FirstOrDefault();

			if (bIsConnected)
			{
				// A port that answers as the boot loader means the normal firmware is not running,
				// so the state is reported as ProgramCorrupt.
				state = ChassisBase.ChassisState.ProgramCorrupt;
			}

			return bIsConnected;
		}

		public ChassisAtmelSAM4S()
			: base()
		{
		}

		public ChassisAtmelSAM4S(ref CommBase comm)
			: base(ref comm)
		{
		}

		public ChassisAtmelSAM4S(ref CommBase comm, ChassisBase.ChassisState fwState)
			: base(ref comm, fwState)
		{
		}

		public override bool Ping()
		{
			return false;
		}

		public override bool ReadSummary()
		{
			bool bSuccess = true;

			bool didOpen = false;

			// The port is closed afterwards only if this method opened it, so a caller's open link
			// is left as found.
			if (Comm != null && Comm.IsOpen == false)
			{
				Comm.Open();
				didOpen = true;
			}

			try
			{
				SAMBASetNormalMode();

				SAMBAIdentifyChip();

				if (!IsSAM4S)
				{
					throw new Exception("Unsupported chip");
				}

				// The firmware version is stored at a fixed offset from the start of flash.
				byte[] version = SAMBAReadFile(0x4000D0, kFirmwareLength);

				// Read string until 0. The string is null terminated.
				for (int i = 0; i < version.Length; i++)
				{
					if (version[i] == 0)
					{
						Array.Resize<byte>(ref version, i);
						break;
					}
				}

				string versionStr = Encoding.ASCII.GetString(version);

				this.FirmwareVersion = "   " + versionStr;
			}
			catch (Exception)
			{
				// Any failure, including a chip that is not a SAM4S, reports a placeholder version
				// instead of throwing.
				this.FirmwareVersion = "   00.0";
				bSuccess = false;
			}
			finally
			{
				if (didOpen)
				{
					Comm.Close();
				}
			}

			return bSuccess;
		}

		public override bool Connect(bool bReadSummary, bool bReadDetails)
		{
			Connected = true;
			return true;
		}

		#region - Chip Info

		public Stream FirmwareStream
		{
			get;
			set;
		}
		public uint ChipIDRegister
		{
			get;
			private set;
		}
		public bool EXT
		{
			get
			{
				// Bit 31 of the chip ID is the extension flag.
				if ((ChipIDRegister & (1 << 31)) == 0)
					return false;
				else
					return true;
			}
		}
		public ChassisAtmelSAM4S.NVPTYP NonvolatileProgramMemoryType
		{
			get
			{
				// Bits 30..28 hold the memory type. For example, 0x28AC0CE0 gives 2, which is
				// FLASH.
				return (ChassisAtmelSAM4S.NVPTYP)((ChipIDRegister & 0x70000000) >> 28);
			}
		}
		public ChassisAtmelSAM4S.ARCH ArchitectureIdentifier
		{
			get
			{
				// Bits 27..20 hold the architecture. For 0x28AC0CE0 this gives 0x8A, which is
				// SAM4SxC.
				return (ChassisAtmelSAM4S.ARCH)((ChipIDRegister & 0xFF00000) >> 20);
			}
		}
		public ChassisAtmelSAM4S.SRAMSIZ InternalSRAMSize
		{
			get
			{
				// Bits 19..16 hold the SRAM size code. For 0x28AC0CE0 this gives 0xC, which is
				// _128K.
				return (ChassisAtmelSAM4S.SRAMSIZ)((ChipIDRegister & 0xF0000) >> 16);
			}
		}
		public ChassisAtmelSAM4S.NVPSIZ2 SecondNonvolatileProgramMemorySize
		{
			get
			{
				// Bits 15..12 hold the size code of the second flash bank. It is 0 when there is
				// none.
				return (ChassisAtmelSAM4S.NVPSIZ2)((ChipIDRegister & 0xF000) >> 12);
			}
		}
		public ChassisAtmelSAM4S.NVPSIZ NonvolatileProgramMemorySize
		{
			get
			{
				// Bits 11..8 hold the flash size code. For 0x28AC0CE0 this gives 0xC, which is
				// _1024K.
				return (ChassisAtmelSAM4S.NVPSIZ)((ChipIDRegister & 0xF00) >> 8);
			}
		}
		public ChassisAtmelSAM4S.EPROC EmbeddedProcessor
		{
			get
			{
				// Bits 7..5 hold the processor code. For 0x28AC0CE0 this gives 7, which is CM4.
				return (ChassisAtmelSAM4S.EPROC)((ChipIDRegister & 0xE0) >> 5);
			}
		}
		public Byte Version
		{
			get
			{
				return (Byte)(ChipIDRegister & 0x1F);
			}
		}
		public bool IsSAM4S
		{
			get
			{
				// Any of the six SAM4S/SAM4SD architecture codes is accepted here. The memory-size
				// checks that pick an applet are made separately.
				return ((ArchitectureIdentifier == ChassisAtmelSAM4S.ARCH.SAM4SxA) ||
							 (ArchitectureIdentifier == ChassisAtmelSAM4S.ARCH.SAM4SxB) ||
							 (ArchitectureIdentifier == ChassisAtmelSAM4S.ARCH.SAM4SxC) ||
							 (ArchitectureIdentifier == ChassisAtmelSAM4S.ARCH.SAM4SDxA) ||
							 (ArchitectureIdentifier == ChassisAtmelSAM4S.ARCH.SAM4SDxB) ||
							 (ArchitectureIdentifier == ChassisAtmelSAM4S.ARCH.SAM4SDxC));
			}
		}
		public bool IsSAM4S32
		{
			get
			{
				return IsSAM4S &&
								NonvolatileProgramMemorySize == ChassisAtmelSAM4S.NVPSIZ._2048K &&
							 InternalSRAMSize == ChassisAtmelSAM4S.SRAMSIZ._160K;
			}
		}
		public bool IsSAM4S8
		{
			get
			{
				return IsSAM4S &&
							NonvolatileProgramMemorySize == ChassisAtmelSAM4S.NVPSIZ._512K &&
							 InternalSRAMSize == ChassisAtmelSAM4S.SRAMSIZ._128K;
			}
		}
		#endregion - Chip Info

		#region - SAM-BA Specific

		public void SAMBASetNormalMode()
		{
			bool success = false;

			if (Comm.BeginTransaction())
			{
				int defaultReadTimeout = Comm.ReadTimeout;

				try
				{
					for (int i = 0; i < 3; i++)
					{
						Comm.Write("N#");

						string result = Comm.Read();

						if (s_regNormalModeReply.IsMatch(result))
						{
							success = true;
							break;
						}

						// If not in normal mode, the SAM-BA is probably in terminal mode and may be waiting for a newline character.
						// Sending a '#' will terminate non normal mode.
						Comm.WriteBytes(new byte[kSendBlockSize]); // Send a lot of bytes
						Comm.Write("#"); // Send the terminator to set SAM-Ba in normal mode
					}
				}
				catch (Exception ex)
				{
					_log.Error(ex);
				}
				finally
				{
					Comm.EndTransaction();
					// The timeout is restored in finally so that a failure here never leaves Comm
					// with a changed timeout.
					Comm.ReadTimeout = defaultReadTimeout;// if this was changed in this method we want to set it back
				}
			}

			// Exceptions inside the loop are only logged. The failure reaches callers solely
			// through this IOException, and UpdateFirmwareThread handles IOException separately.
			if (success == false)
			{
				throw new IOException("Could not set Normal Mode with N#");
			}
		}
		public void SAMBAIdentifyChip()
		{
			bool success = false;

			if (Comm.BeginTransaction())
			{
				int defaultReadTimeout = Comm.ReadTimeout;

				try
				{
					for (int i = 0; i < 3; i++)
					{
						Comm.Flush();

						// This reads one 32-bit word at this address and takes it as the chip ID
						// register. Every chip-info property below decodes fields of that word.
						Comm.Write("w400E0740,#");

						Byte[] result = Comm.ReadBytes(4);
						if (result.Length == 4)
						{
							// The bytes arrive little-endian. BitConverter on a little-endian host
							// therefore yields the register value directly.
							this.ChipIDRegister = BitConverter.ToUInt32(result, 0);
							success = true;
							break;
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					Comm.EndTransaction();
					Comm.ReadTimeout = defaultReadTimeout;// if this was changed in this method we want to set it back
				}
			}

			if (!success)
			{
				throw new IOException("Could determine chip ID");
			}
		}

		// Calls lowlevelinit applet to initialize the board using the external crystal source.
		public void SAMBALowLevelInit()
		{
			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0.0f, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty,
				"Initializing hardware..."));
			SAMBADownloadApplet(SAMBAApplet.LOW_LEVEL_INIT);
			AppletStatus status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_INIT, new uint[3]);

			if (status != AppletStatus.APPLET_SUCCESS)
			{
				throw new Exception("Lowlevel Init Failed");
			}
		}

		#endregion - SAM-BA Specific

		#region - SAMBA Communication

		private AppletStatus SAMBAAppletExecuteCommand(AppletCommands appletCommand, uint[] parameters)
		{
			// Only three parameter slots exist in applet RAM. Passing fewer leaves the remaining
			// slots holding whatever was written before.
			if (parameters.Length > kParamAddresses.Length)
			{
				throw new ArgumentException(String.Format("Only {0} parameters are supported", kParamAddresses.Length), "parameters");
			}

			// This starts as APPLET_FAIL, a value the applet itself never reports, so a time-out
			// with no completion is returned as APPLET_FAIL.
			AppletStatus statusResult = AppletStatus.APPLET_FAIL;

			if (Comm.BeginTransaction())
			{
				try
				{
					// Up to three full attempts are made. Each attempt rewrites the command and
					// parameters and restarts the applet, because a finished applet has already
					// overwritten the command word.
					for (int i = 0; i < 3 && statusResult != AppletStatus.APPLET_SUCCESS; i++)
					{
						Comm.Flush();

						SAMBAWriteWord(APPLET_COMMAND_ADDRESS, (uint)appletCommand);

						for (int j = 0; j < parameters.Length; j++)
						{
							SAMBAWriteWord(kParamAddresses[j], parameters[j]);
						}

						Comm.Write(String.Format("G{0:X8}#", APPLET_EXECUTE_ADDRESS));

						LANMEREXStopwatch timer = LANMEREXStopwatch.StartNew();

						// If the applet execution command is the one's complement of the applet command, it is finished.
						// Otherwise, there's a problem (like a time-out).
						do
						{
							UInt32 cmdResponse;
							SAMBAReadWord(APPLET_COMMAND_ADDRESS, out cmdResponse);

							_log.Trace("Reply is {0}", cmdResponse);

							// The applet signals completion by overwriting the command word with
							// its one's complement, so a command of 2 (write) is finished when the
							// word reads back as 0xFFFFFFFD. Until then the status word is not
							// read, and the loop keeps polling until success or until ReadTimeout
							// milliseconds have passed.
							if (~cmdResponse == (uint)appletCommand)
							{
								_log.Trace("One's complement of reply is {0}", ~cmdResponse);

								SAMBAReadWord(APPLET_STATUS_ADDRESS, out cmdResponse);

								statusResult = (AppletStatus)cmdResponse;

								_log.Trace("Status is {0}", statusResult);
							}

						} while (statusResult != AppletStatus.APPLET_SUCCESS && timer.ElapsedMilliseconds <= Comm.ReadTimeout);

						// There was an error with the applet for some reason. Sleep a bit and retry.
						if (statusResult != AppletStatus.APPLET_SUCCESS)
						{
							// This backs off for a quarter of the read timeout before the next
							// attempt, for example 5000 ms when the timeout is 20000 ms.
							Thread.Sleep(Comm.ReadTimeout / 4); // Give it a sec to clear up
						}
					}
				}
				finally
				{
					Comm.EndTransaction();
				}
			}

			_log.Trace("Status returned is {0}", statusResult);
			return statusResult;
		}
		private void SAMBAAppletReadCommandResponse(ref uint[] parameters)
		{
			if (parameters.Length > kParamAddresses.Length)
				throw new ArgumentException(String.Format("Only {0} parameters are supported", kParamAddresses.Length), "parameters");

			for (int i = 0; i < parameters.Length; i++)
			{
				SAMBAReadWord(kParamAddresses[i], out parameters[i]);
			}
		}
		private void SAMBAWriteWord(uint address, uint value)
		{
			if (Comm.BeginTransaction())
			{
				try
				{
					Comm.Write(String.Format("W{0:X8},{1:X8}#", address, value));
				}
				catch (Exception e)
				{
					_log.Warn("Exception occured while writing word to SAMBA chassis");
					_log.Warn(e);
				}
				finally
				{
					Comm.EndTransaction();
				}
			}
		}
		private void SAMBAReadWord(uint address, out uint value)
		{
			// If something goes wrong, we want this to be really obvious
			value = 0x12345678;

			if (Comm.BeginTransaction())
			{
				try
				{
					// Sometimes the result is not what we expect, retry 3 times
					for (int i = 0; i < 3; i++)
					{
						// Discard any other data in the buffer so that we don't get something unintended as out result
						Comm.Flush();

						// Send the command
						Comm.Write(String.Format("w{0:X8},#", address));

						// Set the value
						byte[] result = Comm.ReadBytes(4);
						// Fewer than four bytes means the reply was cut short or timed out. The
						// loop then flushes and asks again.
						if (result.Length == 4)
						{
							value = BitConverter.ToUInt32(result, 0);
							_log.Debug(string.Format("Read word, {0} from SAM-BA", value.ToString("X2")));
							break; // Successful attempt
						}
					}
				}
				catch (Exception ex)
				{
					_log.Warn("Exception occured while reading word from SAMBA chassis");
					_log.Warn(ex);
				}
				finally
				{
					Comm.EndTransaction();
				}
			}
		}
		private void SAMBASendFile(uint address, byte[] bytesToSend)
		{
			if (Comm.BeginTransaction())
			{
				try
				{
					int count = bytesToSend.Length;
					byte[] bytesToWrite = new byte[kSendBlockSize];
					uint cursor = address;

					for (uint index = 0; index < count; index += kSendBlockSize)
					{
						// Each S command carries at most one 64 KB block. For 70000 bytes this
						// sends 65536 bytes to address and then 4464 bytes to address + 65536.
						int send = (int)Math.Min(kSendBlockSize, count - index);

						Array.Copy(bytesToSend, index, bytesToWrite, 0, send);
						// Make this command so that it also checks acknowledgment/buffer overflow (SAM-BA 2.8)
						Comm.Write(String.Format("S{0:X8},{1:X8}#", cursor, send));

						// The reused block buffer is shrunk only on the final short block, so
						// WriteBytes sends exactly the length announced in the S command. The size
						// of the buffer is the loop's only record of that length.
						if (send < kSendBlockSize)
						{
							Array.Resize<byte>(ref bytesToWrite, send);
						}

						// SAM-BA 2.8 does checksum and rewrite by default, so this was removed.
						Comm.WriteBytes(bytesToWrite);
						cursor = cursor + (uint)send;
					}
				}
				finally
				{
					Comm.EndTransaction();
				}
			}
		}
		private void SAMBASendFile(uint address, Stream streamToSend)
		{
			if (Comm.BeginTransaction())
			{
				try
				{
					uint cursor = address;
					byte[] bytesToWrite = new byte[kSendBlockSize];

					// Each stream chunk of up to 64 KB is forwarded to the byte-array overload at
					// the running cursor. The cursor advances by the bytes actually read from the
					// stream.
					while (streamToSend.Position < streamToSend.Length)
					{
						// The position will then be incremented by the number of bytes actually read
						// http://msdn.microsoft.com/en-us/library/9kstw824.aspx
						int numBytesRead = streamToSend.Read(bytesToWrite, 0, bytesToWrite.Length);

						if (numBytesRead < bytesToWrite.Length)
						{
							Array.Resize<byte>(ref bytesToWrite, numBytesRead);
						}

						SAMBASendFile(cursor, bytesToWrite);

						cursor = cursor + (uint)numBytesRead;
					}
				}
				finally
				{
					Comm.EndTransaction();
				}
			}
		}
		private byte[] SAMBAReadFile(uint address, UInt16 numBytes)
		{
			byte[] result = new byte[0];

			if (Comm.BeginTransaction())
			{
				int defaultReadTimeout = Comm.ReadTimeout;
				try
				{
					// A one-second read timeout is used for this raw read. The caller's timeout is
					// restored in finally, even when the read throws.
					Comm.ReadTimeout = 1000;
					Comm.Write(string.Format("R{0:X8},{1:X4}#", address, numBytes));
					// The returned array may be shorter than numBytes if the device stops sending.
					// Callers compare against or resize this array.
					result = Comm.ReadBytes(numBytes);
				}
				finally
				{
					Comm.EndTransaction();
					Comm.ReadTimeout = defaultReadTimeout;// if this was changed in this method we want to set it back
				}
			}

			return result;
		}

		#endregion - SAMBA Communication

		#region - Utility Functions

		public void SAMBAProgramFlash()
		{
			SAMBADownloadApplet(SAMBAApplet.FLASH);

			// Flash Applet: Flash Init. Dev# 0
			AppletStatus status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_INIT, new uint[3] { 0, 5, 0 });
			if (status != AppletStatus.APPLET_SUCCESS)
			{
				throw new Exception("Flash Init Failed");
			}

			// Read pad address and size.
			uint[] response = new uint[3];
			// After init, the applet leaves its RAM buffer address in PARAM2 and the buffer size
			// in PARAM3. These decide where image blocks are staged and how large they may be.
			SAMBAAppletReadCommandResponse(ref response);
			uint pageBuffAddress = response[1];
			uint pageBuffSizeInBytes = response[2];

			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, -1, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, string.Empty, "Erasing firmware"));
			var eraseTimer = LANMEREXStopwatch.StartNew();

			int defReadTimeout = Comm.ReadTimeout;
			// A full erase can take far longer than a normal command, so the polling timeout is
			// raised to 20 s while it runs.
			Comm.ReadTimeout = 20000;
			status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_FULL_ERASE, new uint[0]);
			if (status != AppletStatus.APPLET_SUCCESS)
			{
				throw new Exception("Erase flash failed");
			}
			eraseTimer.Stop();
			Comm.ReadTimeout = defReadTimeout;

			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Erase, string.Empty, "Erasing firmware complete"));

			uint ramAddress = pageBuffAddress;
			/// We are now loading the firmware image in flash. The way we do this is to first read a block from
			/// the stream, put it in an array (buffer[]). Then we copy this block to memory (SAMBASendFile)
			/// and call the applet to copy from memory to pages in flash.
			///
			/// According to the SAMBA 2.8 docs (pp 25, "Adding a New Device"), this value should be no more than 32KB.
			uint IMAGE_BLOCK_SIZE_IN_BYTES = Math.Min(pageBuffSizeInBytes, 32768);
			byte[] buffer = new byte[IMAGE_BLOCK_SIZE_IN_BYTES];

			FirmwareStream.Seek(0, SeekOrigin.Begin);
			// writeAddress is an offset from the start of flash, not an absolute address. The
			// applet takes it as the third parameter of the write command.
			for (int writeAddress = 0; writeAddress < FirmwareStream.Length; )
			{
				_log.Debug(String.Format("Starting iteration {0} of firmware chuncking and writing", writeAddress));

				// Start a block of data in memory.
				int numBytesRead = FirmwareStream.Read(buffer, 0, buffer.Length);

				_log.Debug(String.Format("Read {0} from firmware stream", numBytesRead));

				// The read() method returns the total number of bytes read into the buffer.
				// This is the same as numBytesRead as long as not at the end of stream (EOS).
				// If at EOS, we just want to write the remaining bytes in the buffer.
				if (numBytesRead < buffer.Length)
				{
					// Resize the buffer to reflect the size of bytes actually read
					// See: http://msdn.microsoft.com/en-us/library/1e8895d5.aspx
					_log.Debug(String.Format("Shrinking srcBytes to {0} because we are at the end of the firmware stream.", numBytesRead));
					// After shrinking, the buffer stays short for any later pass. This only
					// happens on the last, partial block, which ends the loop.
					Array.Resize(ref buffer, numBytesRead);
				}

				// Copy buffer to SRAM
				_log.Debug(String.Format("Sending {0} bytes to RAM address {1}", buffer.Length, ramAddress));
				SAMBASendFile(ramAddress, buffer);

				// Write flash page via SAM-BA
				int retriesAllowed = 3;
				// The loop allows four attempts, counting retry down from 3 to 0. Setting retry to
				// 0 on success makes the decrement leave the loop.
				for (int retry = retriesAllowed; retry >= 0; retry--)
				{
					_log.Debug(String.Format("Tell SAM-BA to write RAM to flash. Attempt {0} of {1}", (retriesAllowed + 1) - retry, retriesAllowed + 1));
					// Each block is staged at the same RAM address, so it must be written to flash
					// before the next block overwrites it.
					status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_WRITE, new[] { ramAddress, (uint)numBytesRead, (uint)writeAddress });
					if (status == AppletStatus.APPLET_SUCCESS)
					{
						_log.Debug("RAM was copied to flash successfully. Exiting loop.");
						retry = 0;
					}
					else
					{
						_log.Debug(String.Format("RAM was NOT copied to flash. Sleeping for 50 milliseconds"));
						Thread.Sleep(50); // Give it a little time
					}
				}

				if (status != AppletStatus.APPLET_SUCCESS)
				{
					_log.Debug(String.Format("Copying RAM to flash failed for {0} bytes to RAM address {1}", buffer.Length, ramAddress));
					throw new Exception(String.Format("Update firmware failed"));
				}

				// Progress is reported before the offset advances, so the last report is below
				// 1.0. For a 100000-byte image in 32 KB blocks, the final report is 98304/100000.
				FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)writeAddress / FirmwareStream.Length, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Updating firmware..."));
				writeAddress = writeAddress + numBytesRead;
			}
		}
		public void SAMBAVerifyFlash()
		{
			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Verifying firmware..."));
			SAMBADownloadApplet(SAMBAApplet.FLASH);

			// Flash Applet: Flash Init. Dev# 0
			AppletStatus status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_INIT, new uint[3] { 0, 0, 0 });
			if (status != AppletStatus.APPLET_SUCCESS)
			{
				throw new Exception("Verify Flash Init Failed");
			}

			// Read pad address and size
			uint[] response = new uint[3];
			SAMBAAppletReadCommandResponse(ref response);
			uint padAddress = response[1];
			uint padSize = response[2];

			const uint IMAGE_BLOCK_SIZE = 32768; // According to the SAMBA 2.8 docs (pp 25, "Adding a New Device"), this value should be less than 32KB bytes.
			UInt16 numBytesRead = 0;
			byte[] buffer = new byte[Math.Min(padSize, IMAGE_BLOCK_SIZE)];

			FirmwareStream.Seek(0, SeekOrigin.Begin);

			for (int writeAddress = 0; writeAddress < FirmwareStream.Length; )
			{
				// The cast to UInt16 is sound because the buffer never exceeds 32768 bytes.
				numBytesRead = (UInt16)FirmwareStream.Read(buffer, 0, buffer.Length);

				if (numBytesRead < buffer.Length)
				{
					// Resize the array to remove the remaining data
					Array.Resize(ref buffer, numBytesRead);
				}

				// Read back the page that was written using SAM-BA
				status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_READ, new[] { padAddress, numBytesRead, (uint)writeAddress });
				if (status != AppletStatus.APPLET_SUCCESS)
				{
					throw new Exception("Verify failed");
				}

				// Then read back the flash page programmed and compare with the source
				if (SAMBAReadFile(padAddress, numBytesRead).SequenceEqual(buffer) == false)
				{
					throw new Exception("Verify failed");
				}

				FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, (float)writeAddress / FirmwareStream.Length, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Verifying firmware..."));
				writeAddress = writeAddress + numBytesRead;
			}
		}
		public Guid SAMBAReadUniqueId()
		{
			uint address = 0x200021D8;

			SAMBADownloadApplet(SAMBAApplet.FLASH);

			// The applet writes the 16-byte unique ID to this RAM address, which is then read back
			// and wrapped as a Guid. The command status is not checked here.
			SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_READ_UNIQUE_ID, new[] { address });

			return new Guid(SAMBAReadFile(address, 16));
		}
		public void SAMBASetBootFromFlash()
		{
			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Finishing up..."));

			SAMBADownloadApplet(SAMBAApplet.FLASH);

			// Set boot from flash
			AppletStatus status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_GPNVM, new[] { 1u, 1u });
			if (status != AppletStatus.APPLET_SUCCESS)
			{
				throw new Exception("Flash Init Failed");
			}

			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Finishing up..."));
		}
		public void SAMBASetBootFromSAMBA()
		{
			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Finishing up..."));

			SAMBADownloadApplet(SAMBAApplet.FLASH);

			// Set boot from ROM (SAM-BA applet)
			AppletStatus status = SAMBAAppletExecuteCommand(AppletCommands.APPLET_CMD_GPNVM, new[] { 0u, 1u });
			if (status != AppletStatus.APPLET_SUCCESS)
			{
				throw new Exception("Flash Init Failed");
			}

			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 1, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Finishing up..."));
		}

		private void SAMBADownloadApplet(SAMBAApplet applet)
		{
			// For a SAM4S that matches neither size pair, model stays empty, so the resource name
			// ends in "-.bin".
			string model = string.Empty;
			if (IsSAM4S8)
			{
				model = "sam4s8";
			}
			else if (IsSAM4S32)
			{
				model = "sam4sd32";
			}

			// The enum value indexes kAppletNames, so the enum order and the array order must stay
			// in step.
			string appletPath = @"GarvoNia.Chassis.Resources.SAM4SFiles.applet-" + kAppletNames[(int)applet] + "-" + model + ".bin";
			var assembly = Assembly.GetExecutingAssembly();
			// The applet binary is an embedded resource named by applet and model. It is copied to
			// the execute address, which is the same address the G command later jumps to.
			Stream stream = assembly.GetManifestResourceStream(appletPath);

			// Copy component to memory
			SAMBASendFile(ChassisAtmelSAM4S.APPLET_EXECUTE_ADDRESS, stream);
		}
		#endregion - Utility Functions

		public override Thread UpdateFirmware()
		{
			Thread updateThread = null;

			if (!Connected)
			{
				Connect(false, false);
			}

			if (!Connected)
			{
				throw new InvalidOperationException("Could not connect to ASC-400 on " + PortName);
			}

			if (FirmwareStream == null && _firmwareList.Count > 0)
			{
				try
				{
					// Only the first entry of the firmware list is used. If it cannot be opened,
					// the stream is left null and no update starts.
					FirmwareStream = File.OpenRead(_firmwareList.First().Value.FileName);
				}
				catch (Exception)
				{
					FirmwareStream = null;
				}
			}

			// No thread is started, and null is returned, when there is no firmware file or the
			// file is empty.
			if (FirmwareStream != null && FirmwareStream.Length > 0)
			{
				updateThread = new Thread(new ThreadStart(UpdateFirmwareThread));
				updateThread.Start();
			}

			return updateThread;
		}

		private void UpdateFirmwareThread()
		{
			try
			{
				// The firmware stream is locked for the whole sequence, so two update threads can
				// never interleave seeks and reads on it.
				lock (FirmwareStream)
				{
					State = ChassisBase.ChassisState.UpdatingFirmware;

					FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Starting, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, string.Empty));

					FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Initializing bootloader"));
					SAMBASetNormalMode();

					FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 0, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, "Identifying hardware..."));
					SAMBAIdentifyChip();

					// The order matters. The board is initialised first, then flash is erased and
					// written, and the boot bit is set before verification reads the image back.
					SAMBALowLevelInit();
					SAMBAProgramFlash();
					SAMBASetBootFromFlash();
					SAMBAVerifyFlash();

					FirmwareStream.Close();
					FirmwareStream = null;
				}
			}
			catch (IOException ex)
			{
				try
				{
					// On any failure the device is pointed back at the ROM boot loader. A second
					// failure here is swallowed so that the original error is still traced.
					SAMBASetBootFromSAMBA();
				}
				catch
				{
				}

				Trace.TraceError(ex.StackTrace);
				Trace.TraceError(ex.Message);

				// I/O failures and other exceptions both raise an error progress event.
				FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Failed, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, ex.Message));
			}
			catch (Exception ex)
			{
				try
				{
					SAMBASetBootFromSAMBA();
				}
				catch
				{
				}

				Trace.TraceError(ex.StackTrace);
				Trace.TraceError(ex.Message);

				FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, 100, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.Failed, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Update, string.Empty, ex.Message));
			}
		}

		public override void SyncTime()
		{
		}

		public override void ReadDetails()
		{
		}

		public override bool StillConnected()
		{
			return false;
		}

		public override string QuickSummary
		{
			get { return null; }
		}

		public override Image Image
		{
			get { return null; }
		}

		public override string SerialNumber
		{
			get;
			internal set;
		}

		public override string ModelNameAndPosition
		{
			get { return null; }
		}

		public override string Model
		{
			get;
			internal set;
		}

		public override string MessageStore
		{
			get;
			set;
		}

		private void USBInserted(object sender, EventArgs e)
		{
			ManagementObjectSearcher searcher =
				new ManagementObjectSearcher("root\\cimv2",
					"SELECT PNPDeviceID, DeviceID FROM Win32_SerialPort");

			foreach (ManagementObject queryObj in searcher.Get())
			{
				if (ChassisASC400.RegAmetek_ASC400_VIDPID.IsMatch((string)queryObj["PNPDeviceID"]))
				{
					// The one-second pause gives the new port time to become usable before it is
					// opened.
					Thread.Sleep(1000);

					_comm = new CommSerial((string)queryObj["DeviceID"]);

					resetEvent.Set();
				}
			}
		}

		public void SAMBAResetDevice()
		{
			FireFirmwareUpdateProgress(new FirmwareUpdateEventArgs(this, -1, 0, FirmwareUpdateEventArgs.FirmwareUpdateState.InProcess, FirmwareUpdateEventArgs.FirmwareUpdateOperation.Reset, string.Empty, "Resetting device..."));

			resetEvent = new System.Threading.ManualResetEvent(false);

			// The watcher polls every second for a newly created serial port. That is how the
			// re-enumerated device is found after the reset.
			ManagementEventWatcher w = new ManagementEventWatcher(new ManagementScope(@"root\CIMV2"), new WqlEventQuery("__InstanceCreationEvent", TimeSpan.FromSeconds(1), "TargetInstance ISA 'Win32_SerialPort'"));

			w.EventArrived += USBInserted;
			w.Start();

			LANMEREXStopwatch connectTimer = LANMEREXStopwatch.StartNew();
			// Invoke the routine that will reset the chassis.
			Comm.Write("W400E1400,A500000D#");

			// The old link is dropped because the device leaves this port when it resets.
			// USBInserted installs the new CommSerial.
			_comm = null;

			try
			{
				// For HPC models the wait for re-enumeration is skipped.
				if (!Model.StartsWith("HPC", StringComparison.InvariantCultureIgnoreCase))
				{
					if (!resetEvent.WaitOne(20000))
					{
						throw new Exception("ASC Failed to restart");
					}
				}
				connectTimer.Stop();
				NLog.LogManager.GetCurrentClassLogger().Info("Reset Successful");
			}
			finally
			{
				// The handler is detached and the watcher stopped on every path, so a late arrival
				// cannot replace _comm after this method returns.
				w.EventArrived -= this.USBInserted;
				w.Stop();
				w.Dispose();
			}
		}

		public override bool Equals(object obj)
		{
			bool equal = false;
			try
			{
				// A failed cast, including a null argument, counts as not equal. Identity is the
				// per-instance Guid, which GetHashCode also uses.
				equal = _guid.Equals(((ChassisAtmelSAM4S)obj)._guid);
			}
			catch (Exception)
			{
				equal = false;
			}
			return equal;
		}

		public override bool FirmwareUpdateAllowed()
		{
			return false;
		}

		#region -Emtpy Implementaitons-
		/* The methods and properties in this region are required by the base class but not supported.
		 * The nominal Atmel SAM4S MCU does not support module communications. In the interest of maintaining
		 *	the base class compliancy, these empty implementations have been added.
		 */
		#region -Windram v2 API-
		internal override void SensorToPC(int moduleNumber) { }
		internal override void SensorToChassis(int moduleNumber) { }
		internal override bool InvokeBSL(int moduleNumber) { return false; }
		internal override bool ResetBSL(int moduleNumber) { return false; }
		internal override bool SetPassword(int moduleNumber, byte[] password) { return false; }
		internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes) { return false; }
		internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf) { return false; }
		#endregion -Windram v2 API-

		#region -IChassis-
		public override ProductIDs ProductID
		{ get { return ProductIDs.Model30; } }
		public override string ReadSerialNumber() { return null; }
		public override string ReadModel() { return null; }
		public override string ReadFirmwareVersion() { return null; }
		public override bool WriteChanges() { return false; }
		public override bool WriteString(string strWrite) { return false; }
		public override bool WriteString(string strWrite, bool waitForResponse) { return false; }
		public override string ReadString(string strMessage, string strDefaultValue) { return null; }
		public override string[] ReadStrings(string[] aCommands) { return new string[0]; }
		public override bool VerifyResponse(string responseText, out int responseCode, out string responseData) { responseCode = 0; responseData = null; return false; }
		public override bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData) { responseCode = 0; responseData = null; return false; }
		#endregion -IChassis-
		#endregion -Emtpy Implementaitons-
		public override int GetHashCode()
		{
			return _guid.GetHashCode();
		}
	}
}
