/*
 * Base class for modules held in a chassis slot whose settings live in a PropBag. Each stored
 * value pairs a protected accessor with a public property: the accessor reads the bag and falls
 * back to a default when the key is absent, and the property writes through it and raises a
 * property-changed event. The static Identify maps the type string a ChassisCalFixtureV2 reports
 * to a module type. VerifyResponse checks a text reply to a command and splits it into a code and
 * data.
 */
using System;
using System.Text.RegularExpressions;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;

namespace GarvoNia.Modules
{
	public abstract class ModuleAssembly : ModuleBase
	{
		public const string PROPKEY_LOT_NUMBER = "PROPKEY_LOT_NUMBER";
		public const string PROPKEY_MFG_PARTNUMBER = "PROPKEY_MFG_PARTNUMBER";
		public const string PROPKEY_MFG_SERIALNUMBER = "PROPKEY_MFG_SERIALNUMBER";
		public enum ModulePosition
		{
			Unknown = -1,
			Only = 0
		};

		/// <summary>
		/// Chassis the module sits in, set by the constructor; subclasses reach the hardware
		/// through it.
		/// </summary>
		protected Chassis.ChassisBase bd;

		public abstract double GetZeroOffsetTolerance();
		public abstract int GetPrecision(Unit.Units unit);

		/// <summary>
		/// The key is "module-" plus the slot number, e.g. slot 1 gives "module-1".
		/// </summary>
		public override string GetPropBagKey
		{
			get
			{
				return string.Format(String.Format("module-{0}", SlotNumber));
			}
		}

		/// <summary>
		/// Returns string.Empty, not null, when the key has never been stored.
		/// </summary>
		protected string _lotNumber
		{
			get
			{
				if (PropBag.Contains(PROPKEY_LOT_NUMBER))
				{
					return (string) ((PropString)PropBag.GetProperty(PROPKEY_LOT_NUMBER)).CurrentValue;
				}

				return string.Empty;
			}
			set
			{
				PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_LOT_NUMBER, true, value);
			}
		}
		/// <summary>
		/// The setter is internal, so outside this assembly the value is read-only; each set also
		/// raises a property-changed event with Prop.LotNumber.
		/// </summary>
		public virtual string LotNumber
		{
			get
			{
				return _lotNumber;
			}
			internal set
			{
				_lotNumber = value;
				OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.LotNumber, value));
			}
		}

		protected string _mfgPartNumber
		{
			get
			{
				if (PropBag.Contains(PROPKEY_MFG_PARTNUMBER))
				{
					return (string)((PropString)PropBag.GetProperty(PROPKEY_MFG_PARTNUMBER)).CurrentValue;
				}

				return string.Empty;
			}
			set
			{
				PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_MFG_PARTNUMBER, true, value);
			}
		}
		public virtual string MfgPartNumber
		{
			get
			{
				return _mfgPartNumber;
			}
			internal set
			{
				_mfgPartNumber = value;
				OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.MfgPartNumber, value));
			}
		}

		protected string _mfgSerialNumber
		{
			get
			{
				if (PropBag.Contains(PROPKEY_MFG_SERIALNUMBER))
				{
					return (string)((PropString)PropBag.GetProperty(PROPKEY_MFG_SERIALNUMBER)).CurrentValue;
				}

				return string.Empty;
			}
			set
			{
				PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_MFG_SERIALNUMBER, true, value);
			}
		}
		public virtual string MfgSerialNumber
		{
			get
			{
				return _mfgSerialNumber;
			}
			internal set
			{
				_mfgSerialNumber = value;
				OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.MfgSerialNumber, value));
			}
		}

		
		public ModuleAssembly(byte slotNumber, ModuleTypes type, Chassis.ChassisBase chassis)
			: base(type)
		{
			// The bag is created first because every PropBag-backed property below reads or writes
			// through it.
			_propBag = new PropBag(GetPropBagKey);
			SlotNumber = slotNumber;
			bd = chassis;
			FirmwareState = ModuleFirmwareState.Operational; // always operational for now!?!?
		}
		/// <summary>
		/// MSA maps to MSA, and all four analog strings (AM, UNDEFINED_AM, HPC50_AM, HPC40_AM) map
		/// to AnalogModule. Unknown strings and other chassis types leave Empty, so the result is
		/// false.
		/// </summary>
		public static bool Identify(byte slotNumber, IChassisModular chassis, out ModuleTypes moduleType)
		{
			moduleType = ModuleTypes.Empty;
			if (chassis.GetType() == typeof(ChassisCalFixtureV2))
			{
				switch (((ChassisCalFixtureV2) chassis).ReadModuleType())
                {
					case "MSA":
						moduleType = ModuleTypes.MSA;
						break;
					case "AM":
						moduleType = ModuleTypes.AnalogModule;
						break;
					case "UNDEFINED_AM":
						moduleType = ModuleTypes.AnalogModule;
						break;
					case "HPC50_AM":
						moduleType = ModuleTypes.AnalogModule;
						break;
					case "HPC40_AM":
						moduleType = ModuleTypes.AnalogModule;
						break;
				}
			}

			return moduleType != ModuleTypes.Empty;
		}
		/// <summary>
		/// A reply is accepted only when its first character equals the lower-cased first command
		/// character and it starts with the trimmed command, ignoring case. The regex then needs
		/// two hex digits and a payload ending in exactly two whitespace characters. For example,
		/// command "RS" with reply "rs 05 abc\r\n" gives responseCode 5 and responseData "abc",
		/// while hex FF gives -1. On an empty reply or no match the ref values stay unchanged. An
		/// empty commandText throws when its first character is read.
		/// </summary>
		protected static bool VerifyResponse(string commandText, string responseText, ref sbyte responseCode, ref string responseData)
		{
			var result = false;

			if (responseText.Length > 0)
			{
				var firstCharMatches = char.ToLower(commandText[0]) == responseText[0];
				if (firstCharMatches && responseText.StartsWith(commandText.Trim(), StringComparison.InvariantCultureIgnoreCase))
				{
					var srch = commandText.Trim() + "\\s*([0-9a-fA-F]{2})\\s*(.*)\\s\\s$";

					var m = Regex.Match(responseText, srch, RegexOptions.IgnoreCase | RegexOptions.Singleline);
					result = m.Success;
					if (m.Success)
					{
						if (m.Groups.Count > 1)
						{
							responseCode = Convert.ToSByte(m.Groups[1].Value, 16);
							if (m.Groups.Count > 2)
							{
								responseData = m.Groups[2].Value;
							}
						}
					}
				} 
			}
 
			return result;
		}
		public override bool ReadDetails()
		{
			throw new NotImplementedException();
		}
		public override bool ReadSummary()
		{
			throw new NotImplementedException();
		}
		/// <summary>
		/// Always reports false and does not call WriteChangesCalFixtureV2.
		/// </summary>
		public override bool WriteChanges() { return false; }
		protected virtual bool WriteChangesCalFixtureV2()
		{
			throw new NotImplementedException();
		}
		public override bool HasChanges
		{
			get
			{
				return base.HasChanges;
			}
		}
		public Chassis.ChassisBase Chassis { get { return bd; } }
		/// <summary>
		/// A module with no stored flag counts as enabled.
		/// </summary>
		protected bool _enabled
		{
			get
			{
				if (PropBag.Contains(PROPKEY_MODULE_ENABLED))
				{
					return (bool) PropBag.GetCurrentValue(PROPKEY_MODULE_ENABLED);
				}
				return true;
			}
			set
			{
				PropBag.CreatePropertyOrSetValue(typeof(PropBool), PROPKEY_MODULE_ENABLED, false, value);
			}
		}
		public virtual bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				_enabled = value;
				OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.ModuleEnabled, value));
			}
		}

		public const string PROPKEY_MODULE_ENABLED = "PROPKEY_MODULE_ENABLED";

		/// <summary>
		/// Only slot 1 maps to a known position; every other slot number gives Unknown.
		/// </summary>
		public ModulePosition Position
		{
			get
			{
				switch (SlotNumber)
				{
					case 1:
						return ModulePosition.Only;
				}
				return ModulePosition.Unknown;
			} // only one slot for now
		}

		#region Properties

		public const string PROPKEY_MAXPRESSURE = "PROPKEY_MAXPRESSURE";
		/// <summary>
		/// NaN marks a limit that was never stored; comparisons against NaN are always false, so
		/// use double.IsNaN to detect it.
		/// </summary>
		protected double _maxPressure
		{
			get
			{
				if (!PropBag.Contains(PROPKEY_MAXPRESSURE))
				{
					return double.NaN;
				}

				return (double) PropBag.GetCurrentValue(PROPKEY_MAXPRESSURE);
			}
			set
			{
				PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PROPKEY_MAXPRESSURE, false, value);
			}
		}
		public virtual double MaxPressure
		{
			get
			{
				return _maxPressure;
			}
			set
			{
				_maxPressure = value;
				OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.MaxPressure, value));
			}
		}

		public const string PROPKEY_MINPRESSURE = "PROPKEY_MINPRESSURE";

		protected double _minPressure
		{
			get
			{
				if (!PropBag.Contains(PROPKEY_MINPRESSURE))
				{
					return double.NaN;
				}

				return (double) PropBag.GetCurrentValue(PROPKEY_MINPRESSURE);
			}
			set
			{
				PropBag.CreatePropertyOrSetValue(typeof(PropDouble), PROPKEY_MINPRESSURE, false, value);
			}
		}
		public virtual double MinPressure
		{
			get
			{
				return _minPressure;
			}
			set
			{
				_minPressure = value;
				OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.MinPressure, value));
			}
		}

		protected static DateTime _minCalDate = new DateTime(2014, 7, 1);

		#endregion
	}
}
