/*
 * Part of the nVision chassis class: it answers run queries from the in-memory `_runs` list,
 * probes the serial link, and loads chassis and module settings into fields. Run getters index
 * `_runs` by run number and module number, and return a default value instead of throwing when an
 * index is out of range. `Ping`, `StillConnected` and `ReadSummary` branch on `State`: a
 * responsive unit is queried over `_comm`, while a corrupt, off or locked one is probed through
 * the bootloader or the FTDI driver. `ReadSummary` sets up the `_Modules` slots and
 * firmware-dependent screen list that `ReadDetails` and `QuickSummary` rely on, so it is meant to
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using NLog;
using StopWatch = System.Diagnostics.Stopwatch;
using TimeSpan = System.TimeSpan;

namespace GarvoNia.Chassis
{

	public partial class ChassisnVision : ChassisBase
	{
		/// <summary>
		/// Folder under the machine-wide application data path, with no trailing separator, unlike
		/// `kRunDataFolder` below.
		/// </summary>
		private string kModuleDataFolder = Environment.GetFolderPath(
			Environment.SpecialFolder.CommonApplicationData)
			+ @"\GarvoNia\ModuleData";

		private string kRunDataFolder = Environment.GetFolderPath(
			Environment.SpecialFolder.CommonApplicationData)
			+ @"\GarvoNia\PeldeLia\RunData\";

        /// <summary>
        /// Created unsignalled; code that waits on it blocks until something calls `Set`.
        /// </summary>
        private System.Threading.ManualResetEvent _monitorChassisExitEvent = new System.Threading.ManualResetEvent(false);

		/// <summary>
		/// Bootloader client used when the chassis is not in its operational firmware: by
		/// `StillConnected` for the air-locked case, and by `Ping` for a corrupt program.
		/// </summary>
		private FlashMagic _fm = new FlashMagic();
		private TimeSpan _maxNoReadTime = new TimeSpan(0, 0, 10);
        /// <summary>
        /// Runs indexed by run number; every `Run*` getter below reads from this list and never
        /// changes it.
        /// </summary>
        private List<Run> _runs = new List<Run>();
        /// <summary>
        /// Timestamp of the last settings write; `Reset` uses it to keep at least one second
        /// between a write and a reset.
        /// </summary>
        private StopWatch _swWriteChanges = new StopWatch();
        /// <summary>
        /// Starts with every screen the constructor adds; `ReadSummary` removes the screens that
        /// older firmware cannot show.
        /// </summary>
        private List<ScreenID> _availableScreenList = new List<ScreenID>();
        private List<ScreenID> _defaultScreenList = new List<ScreenID>();
        private int _maxBaud = _R080005MaxBaudRate;

        /// <summary>
        /// Force units into psia, psig, or psid.
        /// </summary>
        /// <param name="unitList">psi, psia, psig, psid</param>
        /// <param name="absolute">True: psia, psid; False: psig</param>
        /// <param name="addSuffix">True: add a,d | False: do not add anything</param>
        private void UpdatePressureUnits(ref List<Unit> unitList, bool absolute, bool addSuffix)
        {
            // The list itself is not changed here; each element is handed to `UpdatePressureUnit`
            // in turn.
            for (int i = 0; i < unitList.Count; i++)
            {
                Unit u = unitList[i];
                UpdatePressureUnit(ref u, absolute, addSuffix);
            }
        }
        

        /// <summary>
        /// Gets the user units from the Run data (if not returned from the usual getUnits function)
        /// </summary>
        /// <param name="unitList"></param>
        private void UpdateUserUnits(ref List<Unit> unitList, int runNumber, int moduleNumber)
        {
            for (int i = 0; i < unitList.Count; i++)
            {
                // Only `User` entries are replaced. Their `BitmaskValue` selects which user unit
                // to fetch for this run and module, and every other unit stays as it is.
                if (unitList[i].Value == Unit.Units.User)
                {
                    UserUnit u = RunGetUserUnit(runNumber, moduleNumber, unitList[i].BitmaskValue);
                    unitList[i] = u;
                }
            }
        }
        /// <summary>
        /// Returns an empty string when the run does not exist, because the index exception is
        /// swallowed.
        /// </summary>
        public string RunTag(int runNumber)
        {
            string runTag = string.Empty;
            try
            {
                runTag = _runs[runNumber].runTag;
            }
            catch (Exception)
            { }
            return runTag;
        }

        public DateTime RunStartTime(int runNumber)
        {
            // Fixed fallback time returned when `runNumber` is out of range.
            DateTime ret = new DateTime(2009, 4, 1);
            try
            {
                ret = _runs[runNumber].startTime;
            }
            catch (Exception)
            { }
            return ret;
        }
        public string RunDuration(int runNumber)
        {
            string duration = "";
            try
            {
                // Duration is derived from module 0 only: its point count and sample interval.
                // Every module in a run is assumed to log at the same pace.
                duration = FormatDuration(_runs[runNumber].modules[0].numPoints,
                                                    _runs[runNumber].modules[0].sampleInterval);
            }
            catch (Exception)
            { }
            return duration;
        }

        public int RunNumModules(int runNumber)
        {
            int ret = 0;
            // Only the upper bound is checked; a `runNumber` at or past `Count` gives 0 modules.
            if (runNumber < _runs.Count)
            {
                ret = _runs[runNumber].modules.Count;
            }
            return ret;
        }

        public string RunModuleModel(int runNumber, int moduleNumber)
        {
            string ret = string.Empty;
            if (runNumber < _runs.Count && moduleNumber < _runs[runNumber].modules.Count)
            {
                ret = _runs[runNumber].modules[moduleNumber].model;
            }
            return ret;
        }
        public string RunModuleMessageStore(int runNumber, int moduleNumber)
        {
            string ret = string.Empty;
            if (runNumber < _runs.Count && moduleNumber < _runs[runNumber].modules.Count)
            {
                ret = _runs[runNumber].modules[moduleNumber].messageStore;
            }
            return ret;
        }
        public string RunModuleSerialNumber(int runNumber, int moduleNumber)
        {
            string ret = string.Empty;
            if (runNumber < _runs.Count && moduleNumber < _runs[runNumber].modules.Count)
            {
                ret = _runs[runNumber].modules[moduleNumber].serialNumber;
            }
            return ret;
        }
        public float RunModuleUserspan(int runNumber, int moduleNumber)
        {
            // Falls back to a span of 1.0 when the run or module index is out of range.
            float ret = 1.0f;
            if (runNumber < _runs.Count && moduleNumber < _runs[runNumber].modules.Count)
            {
                ret = _runs[runNumber].modules[moduleNumber].sensor.Userspan;
            }
            return ret;
        }
        public float RunModuleUseroffset(int runNumber, int moduleNumber)
        {
            // Falls back to 1.0 when the run or module index is out of range, the same default as
            // the user span.
            float ret = 1.0f;
            if (runNumber < _runs.Count && moduleNumber < _runs[runNumber].modules.Count)
            {
                ret = _runs[runNumber].modules[moduleNumber].sensor.Useroffset;
            }
            return ret;
        }
        public string RunModuleFirmwareVersion(int runNumber, int moduleNumber)
        {
            string ret = string.Empty;
            if (runNumber < _runs.Count && moduleNumber < _runs[runNumber].modules.Count)
            {
                ret = _runs[runNumber].modules[moduleNumber].firmwareVersion;
                // Drops the last dot-separated part, so "12.7.3" becomes "12.7". A version with no
                // dot is returned whole.
                int index = ret.LastIndexOf('.');
                if (-1 != index)
                {
                    ret = ret.Substring(0, index);
                }
            }
            return ret;
        }
        public DateTime RunModuleCalDue(int runNumber, int moduleNumber)
        {
            // `default(DateTime)` is returned when lookup fails, after the exception is traced.
            DateTime ret = new DateTime();
            try
            {
                ret = _runs[runNumber].modules[moduleNumber].calDue;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.StackTrace);
                System.Diagnostics.Trace.TraceError(ex.Message);
            }
            return ret;
        }
        public int RunSampleFrequency(int runNumber)
        {
            int ret = 0;
            try
            {
                // A valid run with no modules throws on `modules[0]`; the catch turns that into 0.
                if (runNumber < _runs.Count)
                {
                    ret = _runs[runNumber].modules[0].sampleInterval;
                }
            }
            catch (Exception)
            { }
            return ret;
        }
        public int RunNumDownloadedPoints(int runNumber)
        {
            int ret = 0;
            try
            {
                // Counts points downloaded so far for module 0. `RunNumTotalPoints` gives the
                // expected total.
                ret = _runs[runNumber].modules[0].sensor.Points.Count;
            }
            catch (Exception)
            { }
            return ret;
        }
        public int RunNumTotalPoints(int runNumber)
        {
            int ret = 0;
            try
            {
                ret = _runs[runNumber].modules[0].numPoints;
            }
            catch (Exception)
            { }
            return ret;
        }

        public double RunDownloadProgress(int runNumber)
        {
            double ret = 0.0;
            try
            {
                // The expected total assumes each module holds module 0's point count. With 2
                // modules of 500 points, the total is 1000.
                int totalPoints = _runs[runNumber].modules[0].numPoints * _runs[runNumber].modules.Count;
                int read = 0;
                for (int i = 0; i < _runs[runNumber].modules.Count; i++)
                {
                    read += _runs[runNumber].modules[i].sensor.Points.Count;
                }
                
                // Result is a fraction from 0 to 1. With 300 and 200 points read out of 1000, it
                // gives 0.5. A zero total uses double division, so it gives NaN or infinity rather
                // than throwing.
                ret = read / (double)totalPoints;
            }
            catch (ArgumentOutOfRangeException)
            {
                // this can happen if the stats are downloaded for a run
                // that has just initiated but not finished yet
            }
            catch
            {
            }
            return ret;
        }

	    /// <summary>
		///
		/// </summary>
		/// <returns></returns>
		public override bool StillConnected()
		{
			bool stillConnected = false;

			// Operational: the unit is checked by talking to it, inside a transaction so that no
			// other exchange interleaves.
			if (ChassisState.Operational == State)
			{
				if(BeginTransaction())
				{
					bool close = false;
					try
					{
						// The port is opened only if it was closed, and closed again afterwards,
						// so a caller's open port is left open.
						close = !_comm.IsOpen;
						if(close)
						{
							_comm.Open();
						}
						if(_comm.IsOpen)
						{
							// `||` short-circuits: a second ping is sent only if the first fails.
							// Connection is confirmed only when the unit also reports the same
							// serial number as this object.
							if(Ping() || Ping())
							{
								if(ReadSerialNumber() == SerialNumber)
								{
									stillConnected = true;
								}
							}
						}
						if(close)
						{
							_comm.Close();
						}
					}
					catch
					{}
					finally
					{
						EndTransaction();
					}
				}
			}
			else if (ChassisState.PowerOff == State)
			{
				// A powered-off unit counts as still connected without any I/O.
				stillConnected = true;
			}
			else //  chassis must be air locked
			{
				// The bootloader connection needs the port itself, so `_comm` is released first
				// and reopened at the end only if it had been open.
				bool wasOpen = _comm.IsOpen;
				if(_comm.IsOpen)
				{
					_comm.Close();
				}

				FlashMagic.SResults iRet = _fm.Connect(_comm.PortName, FlashMagic.Device.LPC2468);
				if (FlashMagic.Succeeded(iRet))
				{
					stillConnected = true;
				}
				else if (FlashMagic.Result.ERROR_PORT == iRet.result || FlashMagic.Result.ERROR_CONNECT == iRet.result)
				{
					// A port or connect error moves the chassis to `Locked`; any other failure
					// makes its state `Unknown`.
					State = ChassisState.Locked;
				}
				else
				{
					State = ChassisState.Unknown;
				}

			    _fm.Disconnect();

				if(wasOpen)
				{
					_comm.Open();
				}
			}

			return stillConnected;
		}

		public override string QuickSummary
		{
			get
			{
				string summary = string.Empty;
				switch (State)
				{
					case ChassisState.Operational:
						summary += string.Format("SN: {0}", SerialNumber);
						// Walks `Modules` from the end. With slots 1 and 2 in order, "Upper" is
						// written before "Lower". Modules in any other slot add nothing.
						for (int i = Modules.Count - 1; i >= 0; i--)
						{
							ModulenVision module = (ModulenVision)Modules[i];
							switch (module.SlotNumber)
							{
								case 1:
									summary += string.Format("\nLower: {0}", module.Model);
									break;

								case 2:
									summary += string.Format("\nUpper: {0}", module.Model);
									break;
							}
						}
						break;

					case ChassisState.Locked:
						summary += "\nLocked\n\n";
						break;

					case ChassisState.PowerOff:
						summary += "\nOff\n\n";
						break;

					case ChassisState.ProgramCorrupt:
						summary += "\nFirmware corrupt\n\n";
						break;

					// An unknown state produces an empty summary.
					case ChassisState.Unknown:
						break;
				}

				return summary;
			}
		}

		public override bool Ping()
		{
			// Pings the chassis itself as slot 0.
			return Ping(0);
		}

		public bool Ping(byte slotNumber)
		{
			bool success = false;

			// Operational and powered-off units are probed over the serial protocol; a `PowerOff`
			// unit can come back to `Operational` here.
			if (ChassisState.Operational == State || ChassisState.PowerOff == State)
			{
				bool close = !_comm.IsOpen;
				if (close)
				{
					try
					{
						// `Open` returning false marks the chassis `Locked`. An `IOException` is
						// ignored, and the `IsOpen` test below then skips the ping.
						if (!_comm.Open())
						{
							State = ChassisState.Locked;
						}
					}
					catch (System.IO.IOException)
					{
					}
				}
				if (_comm.IsOpen)
				{
					// See if the ConnectionMonitor read activity on the port recently 
					if ((DateTime.Now - _comm.LastReadDataTime).TotalSeconds < 2)
					{
						// If the connection monitor read data in the last 2 seconds, the unit is
						// taken as alive and no ping command is sent.
						success = true;
					}
					else
					{
						try
						{
							// If control lines are active, rely on the DSR/CD line to remain active
							// If that line becomes inactive, re-establish the port to check for changes
							if (_comm.DTR || _comm.RTS)
							{
								_comm.Close();
								_comm.DTR = false;
								_comm.RTS = false;
								_comm.Open();
							}

							// The caller's timeout is saved, so the 100 ms serial timeout only
							// applies to this one ping.
							int readtimeout = _comm.ReadTimeout;
							// Reduced timeout when using serial port, to speedup timed out searches
							if (_comm is CommSerial)
							{
								_comm.ReadTimeout = 100;
							}
							string response = string.Empty;
							response = ReadString(kReadPing);
							// While firmware is updating, the reply is read but `State` is left
							// alone so that the update state is not overwritten.
							if (State != ChassisState.UpdatingFirmware)
							{
								if ("P" == response)
								{
									success = true;
									State = ChassisState.Operational;
								}
								else if (0 == response.Length)
								{
									// An empty reply (timeout) marks the unit as powered off; any
									// other non-"P" reply leaves `State` unchanged.
									State = ChassisState.PowerOff;
								}
							}
							_comm.ReadTimeout = readtimeout;
						}
						catch (System.IO.IOException ex)
						{
							System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.
									GetCurrentMethod().Name + " - ");
							System.Diagnostics.Trace.TraceError(ex.Message);
						}
						catch (Exception ex)
						{
							System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.
									GetCurrentMethod().Name + " - ");
							System.Diagnostics.Trace.TraceError(ex.Message);
						}
						finally
						{
							// This runs after every ping attempt past the open-port check, whether
							// it succeeded, timed out or threw, so the unit is always left on
							// protocol version 6 for the commands that follow; a port this ping opened
							// is closed after it.
							ReadString(kSetProtocolVersion6);
							if (close)
							{
								_comm.Close();
							}
						}
					}
				}
			}
			else if (ChassisState.ProgramCorrupt == State)
			{
				// Despite its name, `close` here records whether the port was open, so that it can
				// be reopened after the bootloader probe.
				bool close = _comm.IsOpen;
				if (_comm.IsOpen)
				{
					_comm.Close();
				}
				if (FlashMagic.Succeeded(_fm.Connect(_comm.PortName, FlashMagic.Device.LPC2468)))
				{
					success = true;
					_fm.Disconnect();
				}
				else
				{
					State = ChassisState.Unknown;
				}
				if (close)
				{
					_comm.Open();
				}
			}

			return success;
		}

		public override bool ReadSummary()
		{
			bool success = true;

			// Reads are throttled. Within 30 seconds of the last successful operational read, this
			// returns true with no I/O.
			if ((DateTime.Now - _dtSummaryRead).TotalSeconds > 30)
			{
				success = false;
				if (ChassisState.Operational == State || ChassisState.Unknown == State)
				{
					bool close = !_comm.IsOpen;
					if (close)
					{
						_comm.Open();
					}
					try
					{
						StopWatch sw = new StopWatch();
						sw.Start();

						// Protocol version 6 is set before the batch, so the three replies are
						// parsed in that format. `responses[0]`, `[1]` and `[2]` match the serial,
						// version and modules-available commands in that order.
						ReadString(kSetProtocolVersion6);
						string[] responses = ReadStrings(new string[]{
						kReadSerialNumber,
						kReadVersion,
						kReadModulesAvailable});

						int slot;
						string response;
						if (VerifyResponse(responses[1], out slot, out response) && slot >= 0)
						{
							FirmwareVersion = response;
						}

						// This firmware does not support the new screens
						if (FirmwareVersionMajor < 12 || (FirmwareVersionMajor == 12 && FirmwareVersionMinor < 3))
						{
							_availableScreenList.Remove(ScreenID.PressureAveragingMathChannelsScreen);
							_availableScreenList.Remove(ScreenID.CalibrationDueScreen);
						}
						if (FirmwareVersionMajor < 12 || (FirmwareVersionMajor == 12 && FirmwareVersionMinor < 7))
						{
							_availableScreenList.Remove(ScreenID.KalmanGainMonitoringMainScreen);
							_availableScreenList.Remove(ScreenID.KalmanGainMonitoringSecondaryScreen);
						}

						string model = string.Empty;
						// Firmware with a major version below 5 is not asked for its model. An
						// empty model reply also falls back to "NV".
						if (FirmwareVersionMajor < 5)
						{
							model = "NV";
						}
						else
						{
							string modelResponse = ReadString("MOD?\r\n");
							if (modelResponse.Length > 0)
							{
								model = modelResponse;
							}
							else
							{
								model = "NV";
							}
						}
						Model = model;

						string serialNumber = string.Empty;
						if (VerifyResponse(responses[0], out slot, out response) && slot >= 0)
						{
							// Only the first 6 characters are kept. A shorter reply throws, and
							// the outer catch leaves `success` false.
							serialNumber = response.Substring(0, 6);
							_serialNumber = serialNumber;
						}

						try
						{
							// The hex CPLD version is read only when the `CPLDVersion` property is
							// non-null. `NotSupportedException` is ignored silently.
							if (CPLDVersion != null)
							{
								response = ReadString(kReadCPLDVersionHEX, string.Empty);
								if (response.Length > 0)
								{
									_CPLDVersion = System.Convert.ToByte(response, 16);
								}
							}
						}
						catch (NotSupportedException)
						{ }
						catch (Exception ex)
						{
							System.Diagnostics.Trace.TraceError(ex.Message);
						}

						// Major version 9 and later has three slots, older ones two. Missing slots
						// are padded with `ModuleUnknown` placeholders numbered `i + 1`. The list
						// only grows.
						byte maxModules = (FirmwareVersionMajor >= 9) ? (byte)3 : (byte)2;
						if (_Modules.Count < maxModules)
						{
							for (byte i = (byte)_Modules.Count; i < maxModules; i++)
							{
								_Modules.Add(new ModuleUnknown((byte)(i + 1), this));
							}
						}

						List<byte> slotsAvailable = new List<byte>();
						if (VerifyResponse(responses[2], out slot, out response) && slot >= 0)
						{
							byte module = System.Convert.ToByte(response, 16);
							for (int i = 0; i < maxModules; i++)
							{
								// Shift binds tighter than `&`, so this tests bit `i`. A reply of
								// "5" (binary 101) marks slots 1 and 3 as available.
								if ((module & 0x01 << i) != 0)
								{
									slotsAvailable.Add((byte)(i + 1));
								}
							}
						}
						sw.Stop();
						System.Diagnostics.Trace.TraceInformation(String.Format("Read Chassis Summary took {0} ms", sw.ElapsedMilliseconds));
						OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.FirmwareVersion, Model));

						sw.Restart();
						// Modules are set up only when serial, model and firmware were all read;
						// this is the only path in this branch that returns success.
						if (serialNumber.Length > 0 && model.Length > 0 && FirmwareVersion.Length > 0)
						{
							for (int i = 0; i < _Modules.Count; i++)
							{
								if (!slotsAvailable.Contains(_Modules[i].SlotNumber))
								{
									_Modules[i].Type = ModuleBase.ModuleTypes.Empty;
								}
								else
								{
									ModuleBase.ModuleTypes moduleType;
									// Each occupied slot is identified and replaced by a matching
									// concrete module. For types not listed, the existing object
									// is kept. Every occupied module then reads its own summary,
									// and its properties join the chassis bag.
									ModulenVision.Identify(_Modules[i].SlotNumber, this, out moduleType);
									switch (moduleType)
									{
										case ModuleBase.ModuleTypes.Pressure:
											_Modules[i] = new ModulePressure(_Modules[i].SlotNumber, this);
											break;

										case ModuleBase.ModuleTypes.RTD100:
											_Modules[i] = new ModuleRTD100(_Modules[i].SlotNumber, this);
											break;

										case ModuleBase.ModuleTypes.MA20:
											_Modules[i] = new ModuleMA20(_Modules[i].SlotNumber, this);
											break;

										case ModuleBase.ModuleTypes.MA20Plus:
											_Modules[i] = new ModuleMA20Plus(_Modules[i].SlotNumber, this);
											break;

                                        case ModuleBase.ModuleTypes.BARO:
                                            _Modules[i] = new ModuleBARO(_Modules[i].SlotNumber, this);
                                            break;
									}

									_Modules[i].ReadSummary();
									_propBag.AddProperty(_Modules[i].PropBag);
								}
								OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.FirmwareVersion, Model));
							}

							success = true;
						}

						sw.Stop();
						System.Diagnostics.Trace.TraceInformation(String.Format("Read Summary took {0} ms", sw.ElapsedMilliseconds));

						OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.FirmwareVersion, Model));
					}
					catch (System.IO.IOException ex)
					{
						System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.
						GetCurrentMethod().Name + " - ");
						System.Diagnostics.Trace.TraceError(ex.Message);
					}
					catch (Exception ex)
					{
						System.Diagnostics.Trace.TraceError(System.Reflection.MethodBase.
						GetCurrentMethod().Name + " - ");
						System.Diagnostics.Trace.TraceError(ex.Message);
					}
					finally
					{
						if (close)
						{
							_comm.Close();
						}
					}
				}
				else if (ChassisState.ProgramCorrupt == State || ChassisState.PowerOff == State)
				{
					// Corrupt or powered-off units cannot answer the protocol, so the fields are
					// set to placeholder values and the serial number is looked up through the
					// FTDI driver instead.
					_comm.Close();

					FirmwareVersion = "R080000.00";
					Model = "NV";
					_serialNumber = "Unknown";
					_autoshutoffTimeout = new TimeSpan(0);
					_backlightTimeout = new TimeSpan(0);
					_loggingInterval = new TimeSpan(0);
					_adminPassword = 0;
					_screenLockPassword = 0;
					bool bUseInitialOwner = true;
					bool bMutexOwned;
					// A named system mutex serialises FTDI driver access across threads and
					// processes. If this call did not create and own it, `WaitOne` blocks until it
					// is free. It is released after the `try`, whose catch swallows all errors.
					Mutex ftdiMutex = new Mutex(bUseInitialOwner, "FTDIMutex", out bMutexOwned);
					if (!(bUseInitialOwner && bMutexOwned))
					{
						ftdiMutex.WaitOne();
					}

					NLog.LogManager.GetCurrentClassLogger().Debug("Entering FTDI mutex area : ReadSummary {0}", _comm.PortName);
					FTD2XX_NET.FTDI ft = new FTD2XX_NET.FTDI();
					uint ftdiDeviceCount = 0;
					try
					{
						// A status of 0 is the driver's OK code. Each index is opened in turn, and
						// the previous handle is closed first.
						if (ft.GetNumberOfDevices(ref ftdiDeviceCount) == 0)
						{
							for (uint i = 0; i < ftdiDeviceCount; i++)
							{
								ft.Close();
								string location;
								if (ft.OpenByIndex(i) == 0 && ft.GetCOMPort(out location) == 0 && location == _comm.PortName)
								{
									string serialNumber;
									// An 8-character USB serial has its first two characters
									// dropped, and the rest is kept only if every character is a
									// digit. For example "XY123456" gives "123456". Scanning stops
									// at the first such match.
									if (ft.GetSerialNumber(out serialNumber) == 0
									&&	serialNumber.Length == 8)
									{
										serialNumber = serialNumber.Substring(2);
										foreach (char digit in serialNumber)
										{
											if (!Char.IsDigit(digit))
											{
												serialNumber = string.Empty;
												break;
											}
										}
										if (serialNumber.Length > 0)
										{
											_serialNumber = serialNumber;
											break;
										}
									}

									success = true;
								}
							}
							ft.Close();
						}
					}
					catch (Exception) { }

					NLog.LogManager.GetCurrentClassLogger().Debug("Exiting FTDI mutex area : ReadSummary {0}", _comm.PortName);
					ftdiMutex.ReleaseMutex();

					OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Port, null));
					// The port was closed for the driver scan and is reopened here whatever the
					// result.
					_comm.Open();
				}

				// The throttle timestamp advances only after a successful read while
				// `Operational`, so other states are read again on every call.
				if (success && State == ChassisState.Operational)
				{
					_dtSummaryRead = DateTime.Now;
				}
			}

			return success;
		}

		public void Reset()
		{
			// If settings were written under 1000 ms ago, the call sleeps for the rest of that
			// time. At 300 ms elapsed it sleeps 700 ms.
			if (_swWriteChanges.IsRunning && _swWriteChanges.ElapsedMilliseconds < 1000)
			{
				Thread.Sleep(1000 - (int)_swWriteChanges.ElapsedMilliseconds);
				_swWriteChanges.Reset();
			}

			if (_comm.IsOpen)
			{
				_comm.Write("RESET!\n\r");

				// no wait is required here as the change to the baud rate is immediate
				_comm.BaudRate = DefaultBaudRate;
			}
		}

		/// <summary>
		/// Re-raises a module's property change with the chassis as sender, then raises
		/// "HasChanges".
		/// </summary>
		private void module_PropertyChanged(LANMEREX_PropChangedEventArgs e)
		{
			OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, e.Property, e.Value));
			OnPropertyChanged("HasChanges");
		}

		public static string AsString()
		{
			return "nVision Chassis";
		}

		/// <summary>
		/// Scale factor is no longer required for these values.
		/// </summary>
		public override void ReadDetails()
		{
			try
			{
				// The order of this array must match the `responses[i++]` blocks below, because
				// each block reads the next reply by position.
				string[] commands = new string[]{
					kReadAdminPassword, 
					kReadScreenLockPassword,
					kReadMessageStoreHEX,
					kReadAutoshutoffTimeoutHEX,
					kReadBacklightTimeoutHEX,
					kReadRunTags,
					kReadRunTagsEnabled,
					kReadRunTagListEnabled,
					kReadLoggingIntervalHEX
				};
				string[] responses = ReadStrings(commands);
				int slot;
				string response;
				int i = 0;

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					uint adminPassword = AsciiHex.ToUInt32(response);
					_adminPassword = adminPassword;
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					uint screenLockPassword = AsciiHex.ToUInt32(response);
					_screenLockPassword = screenLockPassword;
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					string messageStore = string.Empty;
					// The reply is ASCII hex, two digits per character: "4869" decodes to "Hi".
					for (int j = 0; j < response.Length; j += 2)
					{
						messageStore += System.Convert.ToChar(AsciiHex.ToByte(response.Substring(j, 2)));
					}
					// "\n\r" pairs and `kTerminator` are first folded to "\n", then every "\n"
					// becomes `kTerminator`. Any mix of line endings thus ends as `kTerminator`.
					messageStore = messageStore.Replace("\n\r", "\n");
					messageStore = messageStore.Replace(kTerminator, "\n");
					messageStore = messageStore.Replace("\n", kTerminator);
					_messageStore = messageStore;
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					// Hex seconds parsed as a signed 16-bit value. "3C" gives 60 s, and values
					// above 7FFF come out negative.
					short autoshutoffTimeout = System.Convert.ToInt16(response, 16);
					_autoshutoffTimeout = new TimeSpan(0, 0, autoshutoffTimeout);
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					short backlightTimeout = System.Convert.ToInt16(response, 16);
					_backlightTimeout = new TimeSpan(0, 0, backlightTimeout);
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					_runTags = ParseRunTags(response);
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					try
					{
						// Any nonzero decimal byte means enabled. A failed verify sets false, but
						// an unparsable value leaves the previous setting.
						_RunTagsEnabled = System.Convert.ToByte(response) == 0 ? false : true;
					}
					catch
					{
					}
				}
				else
				{
					_RunTagsEnabled = false;
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					try
					{
						_RunTagListEnabled = System.Convert.ToByte(response) == 0 ? false : true;
					}
					catch
					{
					}
				}
				else
				{
					_RunTagListEnabled = false;
				}

				if (VerifyResponse(responses[i++], out slot, out response))
				{
					// The logging interval is hex milliseconds: "3E8" gives 1000 ms.
					int loggingInterval = System.Convert.ToInt32(response, 16);
					_loggingInterval = new System.TimeSpan(0, 0, 0, 0, loggingInterval);
				}

				// Read new-style directives
				try
				{
					List<ScreenID> screens = new List<ScreenID>();
					// The screen order is a comma-separated list of hex screen IDs. The stored
					// order is replaced only if the reply parses to at least one entry.
					response = ReadString(kReadScreenListOrder, string.Empty);
					if (response.Length > 0)
					{
						screens.Clear();
						foreach (string item in response.Split(','))
						{
							ScreenID screenID = (ScreenID)System.Convert.ToByte(item, 16);
							screens.Add(screenID);
						}
						if (screens.Count > 0)
						{
							_screenOrder = new List<ScreenID>(screens);
						}
					}
				}
				catch (NotSupportedException)
				{ }
				catch (Exception ex)
				{
					System.Diagnostics.Trace.TraceError(ex.Message);
				}

				try
				{
					response = ReadString(kReadScreenListEnabled, string.Empty);
					if (response.Length > 0)
					{
						List<ScreenID> screens = new List<ScreenID>();
						foreach (string item in response.Split(','))
						{
							ScreenID screenID = (ScreenID)System.Convert.ToByte(item, 16);
							screens.Add(screenID);
						}
						if (screens.Count > 0)
						{
							_screensEnabled = new List<ScreenID>(screens);
						}
					}
				}
				catch (NotSupportedException)
				{ }
				catch (Exception ex)
				{
					System.Diagnostics.Trace.TraceError(ex.Message);
				}

				try
				{
					if (ShowCustomStartupScreen != null)
					{
						response = ReadString(kReadShowCustomStartup, string.Empty);
						if (response.Length > 0)
						{
							_showCustomStartupScreen = (System.Convert.ToInt32(response) != 0);
						}
					}
				}
				catch (NotSupportedException)
				{ }
				catch (Exception ex)
				{
					System.Diagnostics.Trace.TraceError(ex.Message);
				}

				// Didn't backport the old ones 
				try
				{
					if (ShowScreenNumber != null)
					{
						// Before firmware 12.11, the setting lives in a configuration bit word,
						// tested with mask 8. Later firmware answers it directly.
						if (FirmwareVersionMajor < 12 || (FirmwareVersionMajor == 12 && FirmwareVersionMinor < 11))
						{
							// This is an org bit value
							response = ReadString(kReadCfgBitsHEX);
							if (response.Length > 0)
							{
								ushort bits = System.Convert.ToUInt16(response, 16);
								_showScreenNumber = (bits & 8) != 0;
							}
						}
						else
						{
							// This is a live response.
							response = ReadString(kReadShowScreenNumber);
							if (response.Length > 0)
							{
								_showScreenNumber = (System.Convert.ToInt32(response) != 0);
							}
						}
					}
				}
				catch (NotSupportedException)
				{ }
				catch (Exception ex)
				{
					System.Diagnostics.Trace.TraceError(ex.Message);
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.TraceError(ex.Message);
			}

			// This runs after the outer try, so modules read their details even when the chassis
			// reads failed.
			foreach (ModulenVision module in Modules)
			{
				module.ReadDetails();
			}
		}

		/// <summary>
		/// Splits on commas, with a backslash escaping the next character, and trims each tag.
		/// "a\,b, c" gives ["a,b", "c"]. A trailing lone backslash is kept as is.
		/// </summary>
		private string[] ParseRunTags(string runTagCSV)
		{
			List<string> runTags = new List<string>();
			Queue<char> chars = new Queue<char>(runTagCSV.ToCharArray());
			string runTag = string.Empty;
			while (chars.Count > 0)
			{
				char workingChar = chars.Dequeue();

				/*
				 * Can a run tag begin or end with a space? Only if the user wants it to.
				 * Otherwise, no need to bother with them. So we can just trim the 
				 * run tag after we've grabbed a string.
                 */

				switch (workingChar)
				{
					case ',':
						// Trimming happens after escapes are applied, so even an escaped space at
						// either end of a tag is removed.
						runTags.Add(runTag.Trim());
						runTag = string.Empty;
						break;

					case '\\':
						if (chars.Count > 0)
						{
							runTag += chars.Dequeue();
						}
						else
						{
							runTag += workingChar;
						}
						break;

					default:
						runTag += workingChar;
						break;
				}
			}
			// The length is tested before trimming. Empty input, or input ending in a comma, adds
			// a final "" so that the result always has at least one entry.
			if (runTag.Length > 0)
			{
				// remove spaces at the beginning and end as discussed above.
				runTags.Add(runTag.Trim());
			}
			else
			{
				runTags.Add("");
			}


			return runTags.ToArray();
		}


		public int MemorySize
		{
			get { return _MemorySize; }
			private set { _MemorySize = value; }
		}

		public int MemoryUsed
		{
			get { return _MemoryUsed; }
			private set { _MemoryUsed = value; }
		}

		public ChassisnVision(ref CommBase comm, ChassisState state)
			: base(ref comm, state)
		{
			// Starts with placeholders for slots 1 and 2. `ReadSummary` adds a third slot for
			// newer firmware and swaps in real module types.
			_Modules = new List<ModuleBase>(2);
			_Modules.Add(new ModuleUnknown(1, this));
			_Modules.Add(new ModuleUnknown(2, this));

			_availableScreenList.Add(ScreenID.MainScreen);
			_availableScreenList.Add(ScreenID.CurrentConditionsScreen);
			_availableScreenList.Add(ScreenID.KalmanGainScreenLower);
			_availableScreenList.Add(ScreenID.KalmanGainScreenUpper);
			_availableScreenList.Add(ScreenID.MemoryScreen);
			_availableScreenList.Add(ScreenID.BatteryScreen);
			_availableScreenList.Add(ScreenID.InstantaneousRateScreen);
			_availableScreenList.Add(ScreenID.AveragingRateMathChNoScreen);
			_availableScreenList.Add(ScreenID.AveragingRateMathChAupperScreen);
			_availableScreenList.Add(ScreenID.AveragingRateMathChBlowerScreen);
			_availableScreenList.Add(ScreenID.AveragingRateMathChCexternalScreen);
			_availableScreenList.Add(ScreenID.AveragingRateMathChDcalculatedScreen);
			_availableScreenList.Add(ScreenID.LoggingProgressScreen);
			_availableScreenList.Add(ScreenID.PressureAveragingMathChannelsScreen);
			_availableScreenList.Add(ScreenID.CalibrationDueScreen);

			_availableScreenList.Add(ScreenID.KalmanGainMonitoringMainScreen);
			_availableScreenList.Add(ScreenID.KalmanGainMonitoringSecondaryScreen);

			// Default screens are a fixed subset of the available list.
			_defaultScreenList.Add(ScreenID.MainScreen);
			_defaultScreenList.Add(ScreenID.CurrentConditionsScreen);
			_defaultScreenList.Add(ScreenID.KalmanGainScreenLower);
			_defaultScreenList.Add(ScreenID.KalmanGainScreenUpper);
			_defaultScreenList.Add(ScreenID.MemoryScreen);
			_defaultScreenList.Add(ScreenID.BatteryScreen);
			_defaultScreenList.Add(ScreenID.InstantaneousRateScreen);
			_defaultScreenList.Add(ScreenID.AveragingRateMathChNoScreen);
			_defaultScreenList.Add(ScreenID.LoggingProgressScreen);

			ClearChanges();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (Object.ReferenceEquals(this, obj))
			{
				return true;
			}
			// Requires the exact same runtime type, so an instance of a subclass never equals this
			// one. The check then moves on to the typed comparison.
			if (obj.GetType() != this.GetType())
			{
				return false;
			}
			return Equals((ChassisnVision)obj);
		}
	}

}
