/*
 * Reads recorded runs from an nVision chassis and answers questions about them from the cached
 * `_runs` list. `ReadRunHeader` talks to the device with text commands. If the run is already
 * cached with modules, it only re-reads the hex point count. Otherwise it decodes a binary run
 * header followed by per-module records, picking struct layouts by firmware major version. The
 * public `Run*` methods index `_runs[run].modules[module]` to give samples, precision, tare,
 * average and units. A Measurement module often takes its unit from another module chosen through
 * `SensorPosition`. Most of these methods catch errors and return a neutral value such as a NONE
 * unit, NaN, an empty list or null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;

namespace GarvoNia.Chassis
{
	public partial class ChassisnVision : ChassisBase
	{
		/// <summary>
		/// Fills `runHeader` for run `runNum` and returns true once usable data was read. There are
		/// two routes: a light refresh of the point count for an already cached run, or a full
		/// binary header read. `runHeader.download` always starts true.
		/// </summary>
		private bool ReadRunHeader(int runNum, out ChassisnVision.Run runHeader)
		{
			bool result = false;
			runHeader = new ChassisnVision.Run();
			runHeader.download = true;
			bool readFullHeader = true;
			// Cheap path: only taken when `_runs` already holds this run with at least one module.
			// The header gets one blank Module per cached module, each carrying only the point
			// count.
			if (this._runs.Count > runNum && this._runs[runNum].modules != null && this._runs[runNum].modules.Count > 0)
			{
				runHeader.modules = new List<ChassisnVision.Module>(this._runs[runNum].modules.Count);
				for (int i = 0; i < this._runs[runNum].modules.Count; i++)
				{
					runHeader.modules.Add(new ChassisnVision.Module());
				}
				// Up to 4 tries while the count is still zero. A reply that fails hex parsing is
				// swallowed and retried. A reply that parses to 0 still sets `result` true and
				// skips the full read, but the loop keeps asking until the tries run out.
				int retries = 4;
				int numPoints = 0;
				while (retries > 0 && numPoints == 0)
				{
					string s = this.ReadString(string.Format("REC:RUNNumPoints? {0}", runNum));
					try
					{
						// The device replies in hexadecimal, so a reply of "1F4" gives 500 points.
						numPoints = Convert.ToInt32(s, 16);
						for (int j = 0; j < runHeader.modules.Count; j++)
						{
							runHeader.modules[j].numPoints = numPoints;
						}
						readFullHeader = false;
						result = true;
					}
					catch
					{
					}
					if (numPoints == 0)
					{
						// This waits 250 ms whenever the count is still zero, including after the
						// last try, so a run that stays at zero costs about one second.
						System.Threading.Thread.Sleep(250);
					}
					retries--;
				}
			}
			// Reached for a run not yet cached, or when every try above failed to parse. An empty
			// reply leaves `result` false.
			if (readFullHeader)
			{
				ChassisnVision.SRunHeaderV2 header;
				header = default(ChassisnVision.SRunHeaderV2);
				byte[] data = this.ReadBinary(string.Format("REC:RUNH? {0} BIN", runNum));
				// Firmware 4 and later use the V2 module record layout, which adds calibration
				// date, user units and tare fields. Older firmware uses `SRunHeaderModule`.
				if (base.FirmwareVersionMajor >= 4)
				{
					if (data.Length != 0)
					{
						int offset = 0;
						// The byte array is pinned so `PtrToStructure` can read from a fixed
						// address. The handle is freed once the struct has been copied out.
						GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
						// Only firmware 8 and later send the V2 run header. Firmware 4 to 7 send a
						// V1 run header, so `offset` starts after the smaller V1 size, ahead of
						// the V2 module records.
						if (base.FirmwareVersionMajor >= 8)
						{
							header = (ChassisnVision.SRunHeaderV2)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(ChassisnVision.SRunHeaderV2));
							offset = Marshal.SizeOf(typeof(ChassisnVision.SRunHeaderV2));
						}
						else
						{
							offset = Marshal.SizeOf(typeof(ChassisnVision.SRunHeaderV1));
							ChassisnVision.SRunHeaderV1 headerV1 = (ChassisnVision.SRunHeaderV1)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(ChassisnVision.SRunHeaderV1));
							header.numModules = headerV1.numModules;
							header.statusBits = headerV1.statusBits;
							header.runNumber = headerV1.runNumber;
							header.startTime = headerV1.startTime;
							header.numPoints = headerV1.numPoints;
							header.sampleInterval = headerV1.sampleInterval;
							// V1 headers carry no tag, so one is made from the zero-based run
							// number: `runNum` 0 gives "Run # 1".
							header.runTag = string.Format("Run # {0}", runNum + 1);
						}
						handle.Free();
						runHeader.startTime = Helpers.ToDateTime(header.startTime);
						runHeader.runTag = header.runTag;
						runHeader.modules = new List<ChassisnVision.Module>(header.numModules);
						for (int k = 0; k < header.numModules; k++)
						{
							runHeader.modules.Add(new ChassisnVision.Module());
						}
						// Module records follow the run header back to back. Each is copied into a
						// buffer exactly one record long and `offset` advances by that size. The
						// data must hold `numModules` full records after the header.
						byte[] moduleData = new byte[Marshal.SizeOf(typeof(ChassisnVision.SRunHeaderModuleV2))];
						for (int l = 0; l < header.numModules; l++)
						{
							Array.Copy(data, offset, moduleData, 0, moduleData.Length);
							handle = GCHandle.Alloc(moduleData, GCHandleType.Pinned);
							ChassisnVision.SRunHeaderModuleV2 moduleHeader = (ChassisnVision.SRunHeaderModuleV2)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(ChassisnVision.SRunHeaderModuleV2));
							offset += Marshal.SizeOf(typeof(ChassisnVision.SRunHeaderModuleV2));
							handle.Free();
							ChassisnVision.Module value = runHeader.modules[l];
							value.numPoints = header.numPoints;
							value.sampleInterval = header.sampleInterval;
							value.serialNumber = moduleHeader.szSN;
							value.messageStore = moduleHeader.szMessageStore;
							value.firmwareVersion = moduleHeader.szFirmwareVersion;
							value.calDue = Helpers.ToDateTime(moduleHeader.calDue);
							value.model = moduleHeader.szModel.Trim();
							value.type = (ModuleBase.ModuleTypes)moduleHeader.moduleType;
							value.sensor = new ChassisnVision.Sensor();
							value.sensor.SensorType = (ChassisnVision.SensorType)moduleHeader.sensorType;
							value.sensor.SensorUnit = (ChassisnVision.SensorUnit)moduleHeader.sensorUnit;
							// The absolute flag is only decided under these firmware and status
							// conditions; otherwise it stays as the new Sensor left it. Barometric
							// sensors are always absolute. Pressure and DifferentialMeasurment
							// sensors are absolute when bit 0 of `cStatusBits` is set.
							if ((moduleHeader.cStatusBits != 241 && base.FirmwareVersionMajor >= 7) || (base.FirmwareVersionMajor == 7 && base.FirmwareVersionMinor >= 4))
							{
								value.sensor.Absolute = (value.sensor.SensorType == ChassisnVision.SensorType.Barometric || ((value.sensor.SensorType == ChassisnVision.SensorType.Pressure || value.sensor.SensorType == ChassisnVision.SensorType.DifferentialMeasurment) && (moduleHeader.cStatusBits & 1) != 0));
							}
							// The three float fields mean different things by module type. For
							// Measurement modules they are upper tare, lower tare and average. For
							// all other modules they are max pressure, user span and user offset.
							if (value.type == ModuleBase.ModuleTypes.Measurement)
							{
								value.sensor.UpperTare = moduleHeader.f1;
								value.sensor.LowerTare = moduleHeader.f2;
								value.sensor.Average = moduleHeader.f3;
							}
							else
							{
								value.sensor.MaxPressure = moduleHeader.f1;
								value.sensor.Userspan = moduleHeader.f2;
								value.sensor.Useroffset = moduleHeader.f3;
							}
							value.sensor.Points = new List<float>();
							value.sensor.DefaultUnit = (Unit.Units)moduleHeader.dwDefaultUnit;
							value.sensor.AllowedUnits = moduleHeader.dwAllowedUnits;
							// For MA20 and MA20Plus, the allowed-unit mask is narrowed with a
							// fixed mask picked by the default unit. Default units not listed
							// leave the mask unchanged.
							if (value.type == ModuleBase.ModuleTypes.MA20 || value.type == ModuleBase.ModuleTypes.MA20Plus)
							{
								switch (value.sensor.DefaultUnit)
								{
								case Unit.Units.AMPERES:
								case Unit.Units.AMPERES_MINOR:
								case Unit.Units.AMPERES_MICRO:
									value.sensor.AllowedUnits &= 19U;
									break;
								case Unit.Units.VDC:
									value.sensor.AllowedUnits &= 4U;
									break;
								case Unit.Units.SWITCH:
									value.sensor.AllowedUnits &= 8U;
									break;
								}
							}
							value.sensor.SensorPosition = moduleHeader.sensorPosition;
							value.precision = moduleHeader.precision;
							// The five user-unit records map in order to slots 0 to 4.
							// `RunGetUserUnit` and `RunDefaultUnit` read these slots back.
							value.userUnits[0].factor = moduleHeader.userUnit1.fFactor;
							value.userUnits[0].offset = moduleHeader.userUnit1.fOffset;
							value.userUnits[0].name = moduleHeader.userUnit1.szName;
							value.userUnits[1].factor = moduleHeader.userUnit2.fFactor;
							value.userUnits[1].offset = moduleHeader.userUnit2.fOffset;
							value.userUnits[1].name = moduleHeader.userUnit2.szName;
							value.userUnits[2].factor = moduleHeader.userUnit3.fFactor;
							value.userUnits[2].offset = moduleHeader.userUnit3.fOffset;
							value.userUnits[2].name = moduleHeader.userUnit3.szName;
							value.userUnits[3].factor = moduleHeader.userUnit4.fFactor;
							value.userUnits[3].offset = moduleHeader.userUnit4.fOffset;
							value.userUnits[3].name = moduleHeader.userUnit4.szName;
							value.userUnits[4].factor = moduleHeader.userUnit5.fFactor;
							value.userUnits[4].offset = moduleHeader.userUnit5.fOffset;
							value.userUnits[4].name = moduleHeader.userUnit5.szName;
							// Positions above 3 are reset to 1. `SensorPosition - 1` is later used
							// as a module index, so this keeps out-of-range values from reaching
							// those lookups.
							if (value.sensor.SensorPosition > 3)
							{
								value.sensor.SensorPosition = 1;
							}
							// The edited element is stored back so the changes land in the list
							// even if Module is a value type.
							runHeader.modules[l] = value;
						}
						result = true;
					}
				}
				else
				{
					// The pre-4 layout: a V1 run header, then `SRunHeaderModule` records. This
					// path sets no calibration date, no absolute flag, no tares and no user units.
					if (data.Length != 0)
					{
						GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
						ChassisnVision.SRunHeaderV1 headerV1;
						headerV1 = default(ChassisnVision.SRunHeaderV1);
						headerV1 = (ChassisnVision.SRunHeaderV1)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(ChassisnVision.SRunHeaderV1));
						header.numModules = headerV1.numModules;
						header.statusBits = headerV1.statusBits;
						header.runNumber = headerV1.runNumber;
						header.startTime = headerV1.startTime;
						header.numPoints = headerV1.numPoints;
						header.sampleInterval = headerV1.sampleInterval;
						header.runTag = string.Format("Run # {0}", runNum + 1);
						int offset = Marshal.SizeOf(typeof(ChassisnVision.SRunHeaderV1));
						handle.Free();
						runHeader.startTime = Helpers.ToDateTime(header.startTime);
						runHeader.modules = new List<ChassisnVision.Module>(header.numModules);
						byte[] moduleData = new byte[Marshal.SizeOf(typeof(ChassisnVision.SRunHeaderModule))];
						for (int m = 0; m < header.numModules; m++)
						{
							Array.Copy(data, offset, moduleData, 0, moduleData.Length);
							handle = GCHandle.Alloc(moduleData, GCHandleType.Pinned);
							ChassisnVision.SRunHeaderModule moduleHeader = (ChassisnVision.SRunHeaderModule)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(ChassisnVision.SRunHeaderModule));
							offset += Marshal.SizeOf(typeof(ChassisnVision.SRunHeaderModule));
							handle.Free();
							ChassisnVision.Module item = new ChassisnVision.Module();
							item.numPoints = header.numPoints;
							item.sampleInterval = header.sampleInterval;
							item.serialNumber = moduleHeader.szSN;
							item.messageStore = moduleHeader.szMessageStore;
							item.firmwareVersion = moduleHeader.szFirmwareVersion;
							item.model = moduleHeader.szModel.Trim();
							item.type = (ModuleBase.ModuleTypes)moduleHeader.moduleType;
							item.sensor = new ChassisnVision.Sensor();
							item.sensor.SensorType = (ChassisnVision.SensorType)moduleHeader.sensorType;
							item.sensor.SensorUnit = (ChassisnVision.SensorUnit)moduleHeader.sensorUnit;
							item.sensor.Userspan = moduleHeader.fUserspan;
							item.sensor.MaxPressure = moduleHeader.fMaxPressure;
							// In this layout the zero field is what fills `Useroffset`.
							item.sensor.Useroffset = moduleHeader.fZero;
							item.sensor.Points = new List<float>();
							item.sensor.AllowedUnits = moduleHeader.dwAllowedUnits;
							item.sensor.DefaultUnit = (Unit.Units)moduleHeader.dwDefaultUnit;
							item.sensor.SensorPosition = moduleHeader.sensorPosition;
							item.precision = moduleHeader.precision;
							// The older layout allows positions only up to 2; anything higher
							// becomes 1.
							if (item.sensor.SensorPosition > 2)
							{
								item.sensor.SensorPosition = 1;
							}
							runHeader.modules.Add(item);
						}
						result = true;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Flags a cached run to be included in or left out of download. Indexes at or past
		/// `_runs.Count` are ignored.
		/// </summary>
		public void RunDownloadEnable(int runNumber, bool enable)
		{
			if (runNumber < this._runs.Count)
			{
				// Read, change and store back, so the flag is kept even if Run is a value type.
				ChassisnVision.Run value = this._runs[runNumber];
				value.download = enable;
				this._runs[runNumber] = value;
			}
		}

		/// <summary>
		/// Returns the sensor type of one module in a cached run, or Undefined when either index is
		/// at or past the end of its list.
		/// </summary>
		public SensorType RunModuleType(int runNumber, int moduleNumber)
		{
			SensorType result = ChassisnVision.SensorType.Undefined;
			if (runNumber < this._runs.Count && moduleNumber < this._runs[runNumber].modules.Count)
			{
				result = this._runs[runNumber].modules[moduleNumber].sensor.SensorType;
			}
			return result;
		}

		/// <summary>
		/// Looks up the display precision a module stores for a unit. The unit's bitmask picks the
		/// entry in the module's `precision` array, and any error is traced and gives 0.
		/// </summary>
		public int RunModulePrecision(int runNumber, int moduleNumber, Unit unit)
		{
			int result = 0;
			try
			{
				int bit = 0;
				uint mask = unit.BitmaskValue;
				// This shifts right until only 1 is left, which finds the highest set bit. A mask
				// of 16 needs 4 shifts, so `precision[4]` is used; 6 gives 3 then 1, so index 2. A
				// zero mask never reaches 1, the loop stops at 32, and 0 is returned.
				while (mask != 1U && bit < 32)
				{
					mask >>= 1;
					bit++;
				}
				if (bit < 32)
				{
					result = this._runs[runNumber].modules[moduleNumber].precision[bit];
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.Message);
			}
			return result;
		}

		public List<float> RunSamples(int runNumber, int moduleNumber)
		{
			List<float> result = new List<float>();
			try
			{
				result = this._runs[runNumber].modules[moduleNumber].sensor.Points;
			}
			catch (ArgumentOutOfRangeException)
			{
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Builds a pressure user unit for one of the five user-unit bits. The bitmask picks the
		/// slot and precision entry: bit 31 is slot 0, bit 30 slot 1, bit 29 slot 2, bit 28 slot 3
		/// and bit 27 slot 4. Any other value, or a bad index, gives null.
		/// </summary>
		public UserUnit RunGetUserUnit(int runNumber, int moduleNumber, uint bitmaskValue)
		{
			UserUnit result = null;
			// The version check sits outside the try, so a `NotSupportedException` for firmware
			// older than 4.2 reaches the caller.
			if (base.FirmwareVersionMajor < 4 || (base.FirmwareVersionMajor == 4 && base.FirmwareVersionMinor < 2))
			{
				throw new NotSupportedException(string.Format("Firmware version {0} does not support RunUserUnit", base.FirmwareVersion));
			}
			try
			{
				if (bitmaskValue <= 268435456U)
				{
					if (bitmaskValue != 134217728U)
					{
						if (bitmaskValue == 268435456U)
						{
							result = new UserUnit(bitmaskValue, this._runs[runNumber].modules[moduleNumber].userUnits[3].name, Unit.Units.PRESSURE, this._runs[runNumber].modules[moduleNumber].userUnits[3].factor, this._runs[runNumber].modules[moduleNumber].userUnits[3].offset, this._runs[runNumber].modules[moduleNumber].precision[28]);
						}
					}
					else
					{
						result = new UserUnit(bitmaskValue, this._runs[runNumber].modules[moduleNumber].userUnits[4].name, Unit.Units.PRESSURE, this._runs[runNumber].modules[moduleNumber].userUnits[4].factor, this._runs[runNumber].modules[moduleNumber].userUnits[4].offset, this._runs[runNumber].modules[moduleNumber].precision[27]);
					}
				}
				else if (bitmaskValue != 1073741824U)
				{
					if (bitmaskValue != 536870912U)
					{
						if (bitmaskValue == 2147483648U)
						{
							result = new UserUnit(bitmaskValue, this._runs[runNumber].modules[moduleNumber].userUnits[0].name, Unit.Units.PRESSURE, this._runs[runNumber].modules[moduleNumber].userUnits[0].factor, this._runs[runNumber].modules[moduleNumber].userUnits[0].offset, this._runs[runNumber].modules[moduleNumber].precision[31]);
						}
					}
					else
					{
						result = new UserUnit(bitmaskValue, this._runs[runNumber].modules[moduleNumber].userUnits[2].name, Unit.Units.PRESSURE, this._runs[runNumber].modules[moduleNumber].userUnits[2].factor, this._runs[runNumber].modules[moduleNumber].userUnits[2].offset, this._runs[runNumber].modules[moduleNumber].precision[29]);
					}
				}
				else
				{
					result = new UserUnit(bitmaskValue, this._runs[runNumber].modules[moduleNumber].userUnits[1].name, Unit.Units.PRESSURE, this._runs[runNumber].modules[moduleNumber].userUnits[1].factor, this._runs[runNumber].modules[moduleNumber].userUnits[1].offset, this._runs[runNumber].modules[moduleNumber].precision[30]);
				}
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Picks the unit used when exporting a module's data. It differs from `RunBaseUnit` in
		/// that BARO modules map to BAROMETRIC instead of PRESSURE. Unmatched types, or an index
		/// error, leave the NONE unit.
		/// </summary>
		public Unit RunExportUnit(int runNumber, int moduleNumber)
		{
			Unit result = new Unit(Unit.Units.NONE);
			try
			{
				ModuleBase.ModuleTypes moduleTypes = this._runs[runNumber].modules[moduleNumber].type;
				// A Measurement module has no unit of its own, so the module at `SensorPosition -
				// 1` decides the type. With position 2, module 1 is used; position 0 gives index
				// -1, which is caught and returns NONE.
				if (moduleTypes == ModuleBase.ModuleTypes.Measurement)
				{
					moduleTypes = this._runs[runNumber].modules[this._runs[runNumber].modules[moduleNumber].sensor.SensorPosition - 1].type;
				}
				switch (moduleTypes)
				{
				case ModuleBase.ModuleTypes.Pressure:
				{
					result = new Unit(Unit.Units.PRESSURE);
					ChassisnVision.Module module = this._runs[runNumber].modules[moduleNumber];
					// The absolute flag comes from the requested module, not from the one that
					// supplied the type.
					this.UpdatePressureUnit(ref result, module.sensor.Absolute, true);
					break;
				}
				case ModuleBase.ModuleTypes.BARO:
				{
					result = new Unit(Unit.Units.BAROMETRIC);
					ChassisnVision.Module module = this._runs[runNumber].modules[moduleNumber];
					this.UpdatePressureUnit(ref result, module.sensor.Absolute, true);
					break;
				}
				case ModuleBase.ModuleTypes.RTD100:
					result = new Unit(Unit.Units.TEMPERATURE);
					break;
				case ModuleBase.ModuleTypes.MA20:
				case ModuleBase.ModuleTypes.MA20Plus:
				{
					ChassisnVision.SensorType sensorType = this._runs[runNumber].modules[moduleNumber].sensor.SensorType;
					// Derived MA20 readings take their sensor type from the module at their
					// position, so a differential reading of a current module exports as AMPERES.
					if (sensorType == ChassisnVision.SensorType.DifferentialMeasurment || sensorType == ChassisnVision.SensorType.AverageMeasurement)
					{
						sensorType = this._runs[runNumber].modules[this._runs[runNumber].modules[moduleNumber].sensor.SensorPosition - 1].sensor.SensorType;
					}
					switch (sensorType)
					{
					case ChassisnVision.SensorType.Current:
						result = new Unit(Unit.Units.AMPERES);
						break;
					case ChassisnVision.SensorType.VoltageDC:
						result = new Unit(Unit.Units.VDC);
						break;
					case ChassisnVision.SensorType.SwitchTest:
						result = new Unit(Unit.Units.SWITCH);
						break;
					}
					break;
				}
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Gives a module's base unit, using the same resolution rules as `RunExportUnit`, except
		/// that BARO modules report PRESSURE.
		/// </summary>
		public Unit RunBaseUnit(int runNumber, int moduleNumber)
		{
			Unit result = new Unit(Unit.Units.NONE);
			try
			{
				ModuleBase.ModuleTypes moduleTypes = this._runs[runNumber].modules[moduleNumber].type;
				if (moduleTypes == ModuleBase.ModuleTypes.Measurement)
				{
					moduleTypes = this._runs[runNumber].modules[this._runs[runNumber].modules[moduleNumber].sensor.SensorPosition - 1].type;
				}
				switch (moduleTypes)
				{
				case ModuleBase.ModuleTypes.Pressure:
				case ModuleBase.ModuleTypes.BARO:
				{
					result = new Unit(Unit.Units.PRESSURE);
					ChassisnVision.Module module = this._runs[runNumber].modules[moduleNumber];
					this.UpdatePressureUnit(ref result, module.sensor.Absolute, true);
					break;
				}
				case ModuleBase.ModuleTypes.RTD100:
					result = new Unit(Unit.Units.TEMPERATURE);
					break;
				case ModuleBase.ModuleTypes.MA20:
				case ModuleBase.ModuleTypes.MA20Plus:
				{
					ChassisnVision.SensorType sensorType = this._runs[runNumber].modules[moduleNumber].sensor.SensorType;
					if (sensorType == ChassisnVision.SensorType.DifferentialMeasurment || sensorType == ChassisnVision.SensorType.AverageMeasurement)
					{
						sensorType = this._runs[runNumber].modules[this._runs[runNumber].modules[moduleNumber].sensor.SensorPosition - 1].sensor.SensorType;
					}
					switch (sensorType)
					{
					case ChassisnVision.SensorType.Current:
						result = new Unit(Unit.Units.AMPERES);
						break;
					case ChassisnVision.SensorType.VoltageDC:
						result = new Unit(Unit.Units.VDC);
						break;
					case ChassisnVision.SensorType.SwitchTest:
						result = new Unit(Unit.Units.SWITCH);
						break;
					}
					break;
				}
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Gives a differential Measurement module's tare as lower minus upper; for example, upper
		/// 2.0 and lower 5.0 give 3.0. Every other module, or a bad index, gives NaN.
		/// </summary>
		public float RunTare(int runNumber, int moduleNumber)
		{
			float result = float.NaN;
			try
			{
				if (this._runs[runNumber].modules[moduleNumber].type == ModuleBase.ModuleTypes.Measurement && this._runs[runNumber].modules[moduleNumber].sensor.SensorType == ChassisnVision.SensorType.DifferentialMeasurment)
				{
					result = this._runs[runNumber].modules[moduleNumber].sensor.LowerTare - this._runs[runNumber].modules[moduleNumber].sensor.UpperTare;
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Gives an average Measurement module's stored average. When the stored average is NaN, it
		/// falls back to the last sample. With no samples, the index error is caught and NaN is
		/// returned.
		/// </summary>
		public float RunAverage(int runNumber, int moduleNumber)
		{
			float result = float.NaN;
			try
			{
				if (this._runs[runNumber].modules[moduleNumber].type == ModuleBase.ModuleTypes.Measurement && this._runs[runNumber].modules[moduleNumber].sensor.SensorType == ChassisnVision.SensorType.AverageMeasurement)
				{
					if (float.IsNaN(this._runs[runNumber].modules[moduleNumber].sensor.Average))
					{
						result = this._runs[runNumber].modules[moduleNumber].sensor.Points[this._runs[runNumber].modules[moduleNumber].sensor.Points.Count - 1];
					}
					else
					{
						result = this._runs[runNumber].modules[moduleNumber].sensor.Average;
					}
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Returns the module's default unit, or UNKNOWN with bitmask 0 on any error. Pressure-type
		/// results get the absolute flag and suffix applied.
		/// </summary>
		public Unit RunDefaultUnit(int runNumber, int moduleNumber)
		{
			Unit result = new Unit(Unit.Units.UNKNOWN, 0U);
			try
			{
				if (this._runs[runNumber].modules[moduleNumber].sensor.DefaultUnit == Unit.Units.USER_UNIT)
				{
					// A USER_UNIT default is rebuilt from user slot 0 with bit 31 as its bitmask.
					// Its kind is PRESSURE for Pressure modules, TEMPERATURE for RTD100, and stays
					// USER_UNIT for others.
					Unit.Units unitType = Unit.Units.USER_UNIT;
					ModuleBase.ModuleTypes type = this._runs[runNumber].modules[moduleNumber].type;
					if (type != ModuleBase.ModuleTypes.Pressure)
					{
						if (type == ModuleBase.ModuleTypes.RTD100)
						{
							unitType = Unit.Units.TEMPERATURE;
						}
					}
					else
					{
						unitType = Unit.Units.PRESSURE;
					}
					result = new UserUnit(2147483648U, this._runs[runNumber].modules[moduleNumber].userUnits[0].name, unitType, this._runs[runNumber].modules[moduleNumber].userUnits[0].factor, this._runs[runNumber].modules[moduleNumber].userUnits[0].offset, 0);
					((UserUnit)result).Resolution = (byte)
						this.RunModulePrecision(runNumber, moduleNumber, result);
				}
				else
				{
					result = new Unit(this._runs[runNumber].modules[moduleNumber].sensor.DefaultUnit);
				}
				if (result.UnitType == Unit.TYPE.PRESSURE)
				{
					ChassisnVision.Module module = this._runs[runNumber].modules[moduleNumber];
					this.UpdatePressureUnit(ref result, module.sensor.Absolute, true);
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Lists the units a module can be shown in. It is empty for unknown indexes, unhandled
		/// module types, or any error. Pressure lists also get user units and absolute suffixes.
		/// </summary>
		public List<Unit> RunAvailableUnits(int runNumber, int moduleNumber)
		{
			List<Unit> list = new List<Unit>();
			try
			{
				if (runNumber < this._runs.Count && moduleNumber < this._runs[runNumber].modules.Count)
				{
					ChassisnVision.Module mod = this._runs[runNumber].modules[moduleNumber];
					ModuleBase.ModuleTypes type = mod.type;
					switch (type)
					{
					case ModuleBase.ModuleTypes.Pressure:
						list = ModulePressure.GetUnitList(mod.sensor.AllowedUnits);
						this.UpdateUserUnits(ref list, runNumber, moduleNumber);
						this.UpdatePressureUnits(ref list, mod.sensor.Absolute, true);
						break;
					case ModuleBase.ModuleTypes.BARO:
						list = ModulePressure.GetUnitList(mod.sensor.AllowedUnits);
						// Barometric lists are always marked absolute, whatever the module's flag
						// says.
						this.UpdatePressureUnits(ref list, true, true);
						break;
					case ModuleBase.ModuleTypes.RTD100:
						list = ModuleRTD100.GetUnitList(mod.sensor.AllowedUnits);
						break;
					case ModuleBase.ModuleTypes.MA20:
						list = ModuleMA20.GetUnitList(mod.sensor.AllowedUnits);
						break;
					case ModuleBase.ModuleTypes.MA20Plus:
						list = ModuleMA20Plus.GetUnitList(mod.sensor.AllowedUnits);
						break;
					case ModuleBase.ModuleTypes.Measurement:
					{
						ChassisnVision.SensorType sensorType = mod.sensor.SensorType;
						if (sensorType != ChassisnVision.SensorType.AverageMeasurement)
						{
							if (sensorType == ChassisnVision.SensorType.DifferentialMeasurment)
							{
								// A differential reading takes its type from the first module at
								// position 1, but its unit mask and absolute flag come from the
								// Measurement module itself. If no module is at position 1, the
								// blank Module's type decides, and the list stays empty unless
								// that type is Pressure or RTD100.
								ChassisnVision.Module referenceModule = new ChassisnVision.Module();
								for (int i = 0; i < this._runs[runNumber].modules.Count; i++)
								{
									if (this._runs[runNumber].modules[i].sensor.SensorPosition - 1 == 0)
									{
										referenceModule = this._runs[runNumber].modules[i];
										break;
									}
								}
								type = referenceModule.type;
								switch (type)
								{
								case ModuleBase.ModuleTypes.Pressure:
									list = ModulePressure.GetUnitList(mod.sensor.AllowedUnits);
									this.UpdateUserUnits(ref list, runNumber, moduleNumber);
									this.UpdatePressureUnits(ref list, mod.sensor.Absolute, true);
									break;
								case ModuleBase.ModuleTypes.RTD100:
									list = ModuleRTD100.GetUnitList(mod.sensor.AllowedUnits);
									break;
								}
							}
						}
						else
						{
							// An average reading uses the first non-Measurement module sharing its
							// position, for both the unit mask and the absolute flag. It falls
							// back to itself, which matches no case, so the list stays empty. User
							// units are still read from the requested module.
							ChassisnVision.Module sourceModule = mod;
							for (int j = 0; j < this._runs[runNumber].modules.Count; j++)
							{
								if (this._runs[runNumber].modules[j].type != ModuleBase.ModuleTypes.Measurement && this._runs[runNumber].modules[j].sensor.SensorPosition == mod.sensor.SensorPosition)
								{
									sourceModule = this._runs[runNumber].modules[j];
									break;
								}
							}
							type = sourceModule.type;
							switch (type)
							{
							case ModuleBase.ModuleTypes.Pressure:
								list = ModulePressure.GetUnitList(sourceModule.sensor.AllowedUnits);
								this.UpdateUserUnits(ref list, runNumber, moduleNumber);
								this.UpdatePressureUnits(ref list, sourceModule.sensor.Absolute, true);
								break;
							case ModuleBase.ModuleTypes.RTD100:
								list = ModuleRTD100.GetUnitList(sourceModule.sensor.AllowedUnits);
								break;
							case ModuleBase.ModuleTypes.MA20:
								list = ModuleMA20.GetUnitList(sourceModule.sensor.AllowedUnits);
								break;
							case ModuleBase.ModuleTypes.MA20Plus:
								list = ModuleMA20Plus.GetUnitList(sourceModule.sensor.AllowedUnits);
								break;
							}
						}
						break;
					}
					}
				}
			}
			catch (Exception)
			{
			}
			return list;
		}

		/// <summary>
		/// Marks a unit absolute or not and, when asked, switches its string mode to the matching
		/// suffixed form. Modes other than the four listed are left as they are.
		/// </summary>
		private void UpdatePressureUnit(ref Unit unit, bool absolute, bool addSuffix)
		{
			unit.Absolute = absolute;
			if (addSuffix)
			{
				switch (unit.StringMode)
				{
				case Unit.ToStringMode.PRESSURE_SHORTSTR:
					unit.StringMode = Unit.ToStringMode.PRESSURE_ABS_SHORT_SUFFIX;
					break;
				case Unit.ToStringMode.PRESSURE_LONGSTR:
					unit.StringMode = Unit.ToStringMode.PRESSURE_ABS_LONG_SUFFIX;
					break;
				case Unit.ToStringMode.FRIENDLYSTR:
					unit.StringMode = Unit.ToStringMode.FRIENDLYSTR_ABS_SUFFIX;
					break;
				case Unit.ToStringMode.Temperature:
					unit.StringMode = Unit.ToStringMode.Temperature_Abs;
					break;
				}
			}
		}
	}
}
