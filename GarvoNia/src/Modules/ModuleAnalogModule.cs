/*
 * Models an analog module in a ChassisCalFixtureV2 slot. ReadSummary builds an XMLAnalogModule on
 * the chassis connection and copies its identity fields into the inherited prop-bag properties.
 * TakeReading parses one comma-separated reply from the fixture. Both reach the chassis through
 * the inherited bd field, and do nothing on any other chassis type.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.Common.XMODEMComm.XMLDefs;
using Ch = GarvoNia.Chassis.Common.Properties.Resources;

namespace GarvoNia.Modules
{
	public class ModuleAnalogModule : ModuleAssembly
	{
		public AnalogModuleInfo ModuleInfo;
		/// <summary>
		/// Only the exact string "AM" matches here, while ModuleAssembly.Identify also maps
		/// UNDEFINED_AM, HPC50_AM and HPC40_AM to AnalogModule.
		/// </summary>
		public static bool Identify(byte slotNumber, IChassisModular chassis)
		{
			var result = false;

			var t = ModuleTypes.Empty;
			if (chassis.GetType() == typeof(ChassisCalFixtureV2))
			{
				if (((ChassisCalFixtureV2)chassis).ReadModuleType() == "AM")
				{
					t = ModuleTypes.AnalogModule;
				}
			}

			if (ModuleTypes.AnalogModule == t)
			{
				result = true;
			}

			return result;
		}
		public ModuleAnalogModule(byte slotNumber, ChassisBase chassis) : base(slotNumber, ModuleTypes.AnalogModule, chassis)
		{
			
		}
		public static string AsString()
		{
			return "Analog Module";
		}
		public override bool ReadDetails()
		{
			var cmdOk = false;

			try
			{
				cmdOk = true;
			}
			catch (Exception ex)
			{
				Trace.TraceError(ex.Message);
				cmdOk = false;
			}
			
			return cmdOk;
		}
		public override bool ReadSummary()
		{

			var cmdOk = true;

			// Within 30 s of the last successful read this returns true without querying: a call
			// 20 s later returns at once, while one 31 s later queries again. The timestamp only
			// moves on success, so a failed read is retried on the next call.
			if ((DateTime.Now - _dtSummaryRead).TotalSeconds > 30)
			{
				cmdOk = false;
				try
				{
					if (bd.GetType() == typeof(ChassisCalFixtureV2))
					{
						var analogModule = new XMLAnalogModule(bd.Comm, true);

						if (analogModule.ModuleInfo != null)
						{
							SerialNumber = analogModule.ModuleInfo.SerialNumber;
							LotNumber = analogModule.ModuleInfo.Lot;
							MfgPartNumber = analogModule.ModuleInfo.MfgPartNumber;
							MfgSerialNumber = analogModule.ModuleInfo.MfgSerialNumber;
							ModuleInfo = analogModule.ModuleInfo;

							cmdOk = true;
						}

						// Once the chassis is a ChassisCalFixtureV2 and nothing threw, the read
						// counts as successful even when ModuleInfo came back null, so the
						// timestamp is still renewed.
						cmdOk = true;
					}			
				}
				catch (Exception ex)
				{
					Trace.TraceError(ex.Message);
				}


				if (cmdOk)
				{
					_dtSummaryRead = DateTime.Now;
				}
			}
			return cmdOk;
		}
		protected override bool WriteChangesCalFixtureV2()
		{
			return false;
		}
		protected override byte MaxModel
		{
			get { throw new NotImplementedException(); }
		}
		public override ProductIDs ProductID
		{
			get { return ProductIDs.HPC40Series; }
		}
		protected override byte MaxSerialNumber
		{
			get { return 7; }
		}
		public override Image Image
		{
			get { return Ch.UnknownModule_48; }
		}
		public override bool Enabled
		{
			get { return base.Enabled; }
			set { throw new NotSupportedException("ModuleRTD100 does not support disabling a module"); }
		}
		public void TakeReading(out int pCounts, out int tCounts, out float displayed)
		{
			pCounts = 0;
			tCounts = 0;
			displayed = 0;
			if (bd.GetType() == typeof(ChassisCalFixtureV2))
			{
				try
				{
					// Field 0 of the reply is not used. Fields 1 and 2 are integer counts, e.g.
					// "x,1200,3400,..." gives 1200 and 3400. Field 3 becomes a float through
					// AsciiHex.ToBytesBigEndian and BitConverter.ToSingle at offset 0.
					var response = ((ChassisCalFixtureV2)bd).TakeReading();
					if (!string.IsNullOrWhiteSpace(response))
					{
						response = response.Trim();
						var ww = response.Split(',');

						pCounts = Convert.ToInt32(ww[1]);
						tCounts = Convert.ToInt32(ww[2]);
						var bits = AsciiHex.ToBytesBigEndian(ww[3]);
						displayed = BitConverter.ToSingle(bits, 0);
					}
					else
					{
						s_logger.Error("No response from TakeReading on slot {0}", SlotNumber);
					}
				}
				catch (Exception ex)
				{
					NLog.LogManager.GetCurrentClassLogger().ErrorException(ex.Message, ex);
					// Any failure, including too few fields or a bad number, reaches the caller as
					// InvalidOperationException; the original exception is only logged.
					throw new InvalidOperationException("Take Reading failed");
				}
			}
		}
		public override double GetZeroOffsetTolerance()
		{
			throw new NotImplementedException();
		}
		public override int GetPrecision(Unit.Units unit)
		{
			throw new NotImplementedException();
		}
	}
}
