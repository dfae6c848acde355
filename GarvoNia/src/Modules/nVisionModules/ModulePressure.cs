/*
 * Represents a pressure module in a modular chassis. Identify checks a chassis reply to decide
 * whether a slot holds one. ReadDetails reads the zero limit, the full range and the single
 * user-defined unit from the device in one batch, and WriteChanges sends back only the properties
 * the property bag reports as changed since their last write. The zero limit and the user unit
 * live in the inherited PropBag under the two PROPKEY constants, and the UserUnit setter also
 * swaps the new unit into the available and enabled unit lists. Display precision per unit comes
 * from static tables keyed by model name or, on the APM fixture, from a DIGITS? query cached per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Collections;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Chassis.Common.Properties;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using System.Diagnostics;
using System.Reflection;
using GarvoNia.Modules.nVisionModules.Settings;

namespace GarvoNia.Modules.nVisionModules
{
	public class ModulePressure : ModulenVision
	{
        //FULLRANGE Subsystem - dKPad
        private const string kReadFullrangeFormatHEX = "FULLRANGE? {0} HEX";//dKPad - Read Full Range
		/// <summary>
		/// In these module command formats {0} is the slot number, and the trailing placeholder is
		/// the ASCII-hex payload of a write.
		/// </summary>
		private const string kstrReadZeroLimitFormatHEX = "ZEROLIMIT? {0} HEX";
		private const string kstrWriteZeroLimitFormatHEX = "ZEROLIMIT! {0} HEX {1}";
		private const string kstrReadWaterRefFormatHEX = "WATERREF? {0} HEX";
		private const string kstrWriteWaterRefFormatHEX = "WATERREF! {0} HEX {1}";
		/// <summary>
		/// For the UserUnit commands {1} is the user unit index; every call in this class passes 1,
		/// so only the first user unit is ever read or written.
		/// </summary>
		private const string kstrWriteUserUnitFactorFormatHEX = "UserUnitFactor! {0} {1} HEX {2}";
		private const string kstrReadUserUnitFactorFormatHEX = "UserUnitFactor? {0} {1} HEX";
		private const string kstrWriteUserUnitOffsetFormatHEX = "UserUnitOffset! {0} {1} HEX {2}";
		private const string kstrReadUserUnitOffsetFormatHEX = "UserUnitOffset? {0} {1} HEX";
		private const string kstrWriteUserUnitResolutionFormatHEX = "UserUnitResolution! {0} {1} HEX {2}";
		private const string kstrReadUserUnitResolutionFormatHEX = "UserUnitResolution? {0} {1} HEX";
		private const string kstrWriteUserUnitAbsoluteFormatHEX = "UserUnitAbsolute! {0} {1} HEX {2}";
		private const string kstrReadUserUnitAbsoluteFormatHEX = "UserUnitAbsolute? {0} {1} HEX";
		private const string kstrWriteUserUnitNameFormatHEX = "UserUnitName! {0} {1} HEX {2}";
		private const string kstrReadUserUnitNameFormatHEX = "UserUnitName? {0} {1} HEX";
		private const byte EEWaterRef_68F = 0x01;
		private const byte EEWaterRef_60F = 0x02;
		private const byte EEWaterRef_4C = 0x04;
		
        /// <summary>
        /// Kept alongside the base class so the chassis type can be compared and the chassis
        /// queried directly; it is assigned at the end of the constructor, after InitPrecision,
        /// which does not use it.
        /// </summary>
        protected ChassisBase _chassis;

        public const string PROPKEY_ZEROLIMIT = "PROPKEY_ZEROLIMIT";
        public const string PROPKEY_USER_UNIT = "PROPKEY_USER_UNIT";
		
        /// <summary>
        /// Returns true only when the slot reports a pressure module. The chassis type is compared
        /// exactly, so a chassis type other than these three (including a subclass of one) always
        /// yields false. On ChassisnVision the module-type byte is read for the slot; on either
        /// fixture the slot number is not used and the reply to the fixture module-type query is
        /// compared, after trimming, to a fixed marker string.
        /// </summary>
        public static bool Identify(Byte slotNumber, IChassisModular chassis)
		{
            bool bRet = false;
            ModuleBase.ModuleTypes eModuleType = ModuleBase.ModuleTypes.Empty;
            Type chassisType = chassis.GetType();
            if (chassisType == typeof(ChassisnVision))
            {
                eModuleType = (ModuleBase.ModuleTypes)chassis.ReadByte(ModulenVision.kstrModuleCommand +
                        String.Format(ModulenVision.kstrReadModuleTypeFormat, slotNumber), 0);
            }
            else if (chassisType == typeof(ChassisCalFixture) || chassisType == typeof(ChassisAPMFixture))
            {
                if (chassis.ReadString(ModulenVision.kstrCalFixtureReadModuleType, "").Trim() == "$a@")
                {
                    eModuleType = ModuleBase.ModuleTypes.Pressure;
                }
            }
            if (ModuleBase.ModuleTypes.Pressure == eModuleType)
            {
                bRet = true;
            }
            return (bRet);
		}

		/// <summary>
		/// Both ranges stay at float.MinValue until ReadDetails runs on a ChassisnVision chassis;
		/// MaxRange also keeps that value if the full-range reply fails verification.
		/// </summary>
		float _maxRange = float.MinValue;
		float _minRange = float.MinValue;
		

		/// <summary>
		/// The precision tables are shared statics, so InitPrecision only builds them for the first
		/// instance. The fixed units are added with the same bit values that GetUnitList tests, in
		/// the same order. The user unit is added last; when the property bag has no user unit yet,
		/// this is the default from the UserUnit getter, and later UserUnit assignments replace
		/// that entry in place.
		/// </summary>
		public ModulePressure(byte slotNumber, ChassisBase chassis)
            : base(slotNumber, ModuleBase.ModuleTypes.Pressure, chassis) 
		{
            InitPrecision();
            _availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.PSIA, 1));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.atm, 2048));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.bar, 32));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.cmH2O4C, 2));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.cmH2O68F,4));
            _availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.cmH2O60F,8));
            _availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.g_cm2, 64));
            _availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.inH2O68F, 16));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.KG_cm2, 128));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.kPa, 512));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.MPa, 1024));
			_availableUnits.Add(new Unit(GarvoNia.Common.Unit.Units.mmH2O_68F, 256));
			_availableUnits.Add(this.UserUnit);
            _defaultUnit =new Unit(GarvoNia.Common.Unit.Units.PSIA, 1);
            _chassis = chassis;
		}

		public new static string AsString()
		{
			return "Pressure Module";
		}
		
		/// <summary>
		/// Reads are done only on ChassisnVision; for other chassis types only the base result is
		/// returned and the ranges keep their initial values.
		/// </summary>
		public override bool ReadDetails()
		{
			bool bRet = base.ReadDetails();
			
			try
			{
				Type chassisType = _chassis.GetType();
                if (chassisType == typeof(ChassisnVision))
                {

                    // The seven queries go out as one batch and the replies are consumed by i++ in
                    // exactly this order, so adding or reordering a query here must be mirrored in
                    // the checks below.
                    string[] strResults = _chassis.ReadStrings(new string[] {String.Format("MOD:ZEROLIMIT? {0} HEX", SlotNumber),
                    String.Format(kReadFullrangeFormatHEX, SlotNumber), 
                    String.Format(kstrReadUserUnitFactorFormatHEX, SlotNumber, 1),
												String.Format(kstrReadUserUnitOffsetFormatHEX, SlotNumber, 1),
												String.Format(kstrReadUserUnitResolutionFormatHEX, SlotNumber, 1),
                                                String.Format(kstrReadUserUnitAbsoluteFormatHEX, SlotNumber, 1),
                                                String.Format(kstrReadUserUnitNameFormatHEX, SlotNumber, 1)
												});
					

                    Int32 iError;
                    string strResult;

                    int i = 0;

                    // A reply counts only when VerifyResponse succeeds and the returned error code
                    // is not negative; otherwise the field keeps the value it had before this
                    // call.
                    if (_chassis.VerifyResponse(strResults[i++], out iError, out strResult) && iError >= 0)
                    {
                        // The protected property is set here rather than ZeroLimit, so loading
                        // from the device raises no property-changed event.
                        _zeroLimit = AsciiHex.ToFloat(strResult, true);
                    }

                    _minRange = 0;
                    if (_chassis.VerifyResponse(strResults[i++], out iError, out strResult) && iError >= 0)
                    {
                        _maxRange = AsciiHex.ToFloat(strResult);
                    }
                    // Each user unit field is applied to this fresh unit, so a field whose reply
                    // fails ends up with this default rather than the value held before the read.
                    UserUnit nextUnit = new UserUnit(2147483648u, "User unit 1", GarvoNia.Common.Unit.Units.PSIA, 1, 0, 1);

                    if (_chassis.VerifyResponse(strResults[i++], out iError, out strResult) && iError >= 0)
                    {
                        nextUnit.Slope = AsciiHex.ToFloat(strResult, true);
                    }

                    if (_chassis.VerifyResponse(strResults[i++], out iError, out strResult) && iError >= 0)
                    {
                        nextUnit.Offset = AsciiHex.ToFloat(strResult, true);
                    }

                    if (_chassis.VerifyResponse(strResults[i++], out iError, out strResult) && iError >= 0)
                    {
                        nextUnit.Resolution = AsciiHex.ToByte(strResult);
                    }

                    if (_chassis.VerifyResponse(strResults[i++], out iError, out strResult) && iError >= 0)
                    {
                        // Any nonzero byte gives true, so 0x00 maps to false and 0x01 or 0xFF both
                        // map to true.
                        nextUnit.Absolute = ((AsciiHex.ToByte(strResult) == 0) ? 0 : 1) != 0;
                    }

                    if (_chassis.VerifyResponse(strResults[i++], out iError, out strResult) && iError >= 0)
                    {
                        nextUnit.Name = AsciiHex.ToString(strResult);
                    }

                    // Assigning through the property stores the unit in the property bag and swaps
                    // it into the unit lists (see the UserUnit setter).
                    UserUnit = nextUnit;
                }
			}
			catch ( Exception ex)
			{
				// Fields assigned before the exception stay as they were set; only the return
				// value reports the failure.
				bRet = false;
				Trace.TraceError(ex.Message);
			}
			return bRet;

		}
        #region public methods

        #region public properties
        #region zeroLimit
        /// <summary>
        /// Override must follow NVISIONTSIKEY:zerolimit
        /// </summary>

        protected float _zeroLimit
        {
            // Falls back to 20 when the property has not been created yet, so reading never fails
            // before the first ReadDetails or assignment.
            get
            {
                if (PropBag.Contains(PROPKEY_ZEROLIMIT))
                {
                    return (float)PropBag.GetCurrentValue(PROPKEY_ZEROLIMIT);
                }
                else
                {
                    return (20);
                }
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_ZEROLIMIT,false, value);
            }
        }

        /// <summary>
        /// Setting this both stores the value in the bag, which marks it for WriteChanges, and
        /// raises the ZeroLimit change event.
        /// </summary>
        public float ZeroLimit
        {
            get
            {
                return _zeroLimit;
            }
            set
            {
                _zeroLimit = value;
                OnPropertyChanged(new GarvoNia.Common.LANMEREX_PropChangedEventArgs(this, GarvoNia.Common.Prop.ZeroLimit, value));
            }
        }
        #endregion
        #region maxRange

		/// <summary>
		/// Only this class can assign MaxRange; callers see whatever ReadDetails last decoded.
		/// </summary>
		public float MaxRange 
		{ 
			get
			{
				return _maxRange;
			}
			private set
			{
				_maxRange = value;
			} 
		} 
        #endregion
		#region minRange

		public float MinRange 
		{ 
			get
			{
				return _minRange;
			}
			private set
			{
				_minRange = value;
			} 
		} 
        #endregion



		#region public methods 
		/// <summary>
		/// Writes changes to device.
		/// </summary>
		/// <returns>True if complete.</returns>
		public override bool WriteChanges()
		{
			// The base result is not part of the return value; the outcome is judged afterwards by
			// HasChanges.
			bool bRet = base.WriteChanges();
			
			// Only properties the bag reports as changed since the last write are visited, and a
			// failure in one is logged without stopping the others.
			foreach (PropObject propWritten in PropBag.ChangedPropObjFromLastWritten)
			{
				try
				{
					string strName = propWritten.Name;
					switch (strName)
					{
                    	case PROPKEY_ZEROLIMIT:
                        	if (WriteString(String.Format(kstrWriteZeroLimitFormatHEX,
                            	            SlotNumber, AsciiHex.AsASCIIHex(ZeroLimit, true))))
                        	{
                            	// Marking the value as written happens only when the device
                            	// accepted it, so a failed write is retried on the next call.
                            	PropBag.SetLastWrittenToCurrent(PROPKEY_ZEROLIMIT);
                        	}
                       		break;
                        case PROPKEY_USER_UNIT:
                            
                            // The user unit is written field by field, and only the fields that
                            // differ from the last written unit are sent. With &&, after the first
                            // failed write the later field writes are skipped. The last-written
                            // value is then left unchanged, so the next call compares again and
                            // resends every field that still differs.
                            bool bSetUserUnit = true;
                            
                            UserUnit lastWrittenUserUnit = (UserUnit)PropBag.GetLastWrittenValue(PROPKEY_USER_UNIT);
                            UserUnit userUnit = UserUnit;
                            if (lastWrittenUserUnit.Name != userUnit.Name)
                            {
                                bSetUserUnit = bSetUserUnit && WriteString(String.Format(kstrWriteUserUnitNameFormatHEX,
                                        SlotNumber, 1, AsciiHex.AsASCIIHex(UserUnitName, 11)));
                            }
                            if (lastWrittenUserUnit.Slope != userUnit.Slope)
                            {
                                bSetUserUnit = bSetUserUnit && WriteString(String.Format(kstrWriteUserUnitFactorFormatHEX,
                                        SlotNumber, 1, AsciiHex.AsASCIIHex(UserUnitSlope, true)));
                            }
                            if (lastWrittenUserUnit.Offset != userUnit.Offset)
                            {
                                bSetUserUnit = bSetUserUnit && WriteString(String.Format(kstrWriteUserUnitOffsetFormatHEX,
                                            SlotNumber, 1, AsciiHex.AsASCIIHex(UserUnitOffset, true)));
                            }
                            if (lastWrittenUserUnit.Resolution != userUnit.Resolution)
                            {
                                bSetUserUnit = bSetUserUnit && WriteString(String.Format(kstrWriteUserUnitResolutionFormatHEX,
                                        SlotNumber, 1, AsciiHex.AsASCIIHex(UserUnitResolution, true)));
                            }
                            if (lastWrittenUserUnit.Absolute != userUnit.Absolute)
                            {
                                bSetUserUnit = bSetUserUnit && WriteString(String.Format(kstrWriteUserUnitAbsoluteFormatHEX,
                                        SlotNumber, 1, AsciiHex.AsASCIIHex((byte)(UserUnitAbsolute ? 1 : 0), true)));
                            }

                            if (bSetUserUnit)
                            {
                                PropBag.SetLastWrittenToCurrent(PROPKEY_USER_UNIT);
                            }

                            break;
                        default:
							// Keys other than the zero limit and the user unit only produce a
							// warning here.
							Trace.TraceWarning(MethodInfo.GetCurrentMethod().Name + "-Unknown changed property type");
							break;
					}
				}
				catch (Exception ex)
				{
					Trace.TraceError(MethodInfo.GetCurrentMethod().Name + "-" + ex.Message);
				}				
			}
			
			// True when nothing is left pending, meaning every changed property was accepted by
			// the device in this or an earlier call.
			return !this.HasChanges;
			
		}
		
		#endregion
		#region ProductID implementation

		public override ProductIDs ProductID 
		{ 
			get 
			{
				return ProductIDs.PMModule;
			} 
		} 
		#endregion
		#region UserDefinedUnit implementation
		
		/// <summary>
		/// Builds the unit objects for each set bit, in a fixed order that matches the
		/// constructor's unit list rather than ascending bit order. The five highest bits, from
		/// 1&lt;&lt;31 down to 1&lt;&lt;27, become user units 1 to 5 with default values. For
		/// example, mask 2048|32 gives atm then bar, and mask 0 gives an empty list.
		/// </summary>
		internal static List<Unit> GetUnitList(uint dwUnitBitmask)
		{
			List<Unit> units = new List<Unit>();           
            if ((dwUnitBitmask & 1u) != 0)
                units.Add(new Unit(GarvoNia.Common.Unit.Units.PSIA, 1u));
            if ((dwUnitBitmask & 2048u) != 0)
                units.Add(new Unit(GarvoNia.Common.Unit.Units.atm, 2048u));
            if ((dwUnitBitmask & 32u) != 0)
                units.Add(new Unit(GarvoNia.Common.Unit.Units.bar, 32u));
			if ((dwUnitBitmask & 2u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.cmH2O4C, 2u)); 
			if ((dwUnitBitmask & 4u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.cmH2O68F, 4u)); 			
			if ((dwUnitBitmask & 8u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.cmH2O60F, 8u)); 
			if ((dwUnitBitmask & 64u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.g_cm2, 64u));
			if ((dwUnitBitmask & 16u) != 0)
                units.Add(new Unit(GarvoNia.Common.Unit.Units.inH2O68F, 16u)); 
			if ((dwUnitBitmask & 128u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.KG_cm2, 128u));
			if ((dwUnitBitmask & 512u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.kPa, 512u));
			if ((dwUnitBitmask & 1024u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.MPa, 1024u)); 
			if ((dwUnitBitmask & 256u) != 0)
				units.Add(new Unit(GarvoNia.Common.Unit.Units.mmH2O_68F, 256u));
            if ((dwUnitBitmask & 2147483648u) != 0)
                units.Add(new UserUnit(2147483648u, "UserUnit1", GarvoNia.Common.Unit.Units.PSIA, 1, 0, 1));
            if ((dwUnitBitmask & 1073741824u) != 0)
                units.Add(new UserUnit(1073741824u, "UserUnit2", GarvoNia.Common.Unit.Units.PSIA, 1, 0, 1));
            if ((dwUnitBitmask & 536870912u) != 0)
                units.Add(new UserUnit(536870912u, "UserUnit3", GarvoNia.Common.Unit.Units.PSIA, 1, 0, 1));
            if ((dwUnitBitmask & 268435456u) != 0)
                units.Add(new UserUnit(268435456u, "UserUnit4", GarvoNia.Common.Unit.Units.PSIA, 1, 0, 1));
            if ((dwUnitBitmask & 134217728u) != 0)
                units.Add(new UserUnit(134217728u, "UserUnit5", GarvoNia.Common.Unit.Units.PSIA, 1, 0, 1));
			return units;
		}

        /// <summary>
        /// Picks the first unit in GetUnitList's order, not the lowest bit. Mask 0 is treated as 1
        /// and gives PSIA, and mask 34 (2|32) gives bar because bar is tested before cmH2O4C. A
        /// mask with none of the listed bits set yields an empty list, and indexing it throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static Unit GetUnit(uint dwUnitBitmask)
        {
            if (dwUnitBitmask == 0)
            {
                dwUnitBitmask = 1u;
            }
            return GetUnitList(dwUnitBitmask)[0];
        }

		public UserUnit UserUnit
		{
			get
			{
                // Each read goes to the bag, so code that reads UserUnit several times always sees
                // the latest assigned unit. Without a stored value a new default user unit is
                // returned on each call.
                if (PropBag.Contains(PROPKEY_USER_UNIT))
                {
                    return (UserUnit)PropBag.GetCurrentValue(PROPKEY_USER_UNIT);
                }
                else
                {
                    return new UserUnit(2147483648u, "User unit 1", GarvoNia.Common.Unit.Units.PSIA, 1, 0, 1);
                }
			}
			set
			{
                PropBag.CreatePropertyOrSetValue(typeof(PropUserUnit), PROPKEY_USER_UNIT, false, value);
                // The unit lists hold UserUnit objects by reference and would otherwise still show
                // the old factor and name, and no longer find the new unit, which equals only a
                // user unit with the same values. Only the first User1 entry is replaced; a list is
                // expected to hold at most one.
                for (int j = 0; j < _enabledUnits.Count; j++)
                {
                    if (_enabledUnits[j].Value == Unit.Units.User1)
                    {
                        _enabledUnits[j] = value;
                        break;
                    }
                }

                for (int p = 0; p < _availableUnits.Count; p++)
                {
                    if (_availableUnits[p].Value == Unit.Units.User1)
                    {
                        _availableUnits[p] = value;
                        break;
                    }
                }
			}
		}

		public float UserUnitSlope
		{
			get
			{
                return UserUnit.Slope;				
			}
			set
			{
				// A fresh UserUnit is built from the current values with only the slope replaced,
				// and is assigned through the UserUnit setter so the bag and both unit lists pick
				// it up; the change event follows the assignment.
				UserUnit = new UserUnit(UserUnit.BitmaskValue,UserUnit.Name, UserUnit.BaseUnit
                    , value,UserUnit.Offset
                    , UserUnit.Resolution, UserUnit.Absolute);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Slope, value));
			}
			
		}
		
		public float UserUnitOffset
		{
			get
			{
				return UserUnit.Offset;				
			}
			set
			{
                // Same rebuild pattern as UserUnitSlope, with only the offset replaced.
                UserUnit = UserUnit = new UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit
                        , UserUnit.Slope, value, UserUnit.Resolution
                        , UserUnit.Absolute);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Offset, value));
			}
			
		}
		
		public byte UserUnitResolution
		{
			get
			{
                return UserUnit.Resolution;				
			}
			set
			{
                // Same rebuild pattern, with only the resolution replaced.
                UserUnit = new UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit
                        , UserUnit.Slope, UserUnit.Offset, value, UserUnit.Absolute);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Resolution, value));
			}
		}

        public bool UserUnitAbsolute
        {
            get
            {
                return UserUnit.Absolute;
            }
            set
            {
                // Same rebuild pattern, with only the absolute flag replaced; GetModuleSettings
                // reports this flag as "Absolute" or "Gauge".
                UserUnit = new UserUnit(UserUnit.BitmaskValue, UserUnit.Name, UserUnit.BaseUnit
                        , UserUnit.Slope, UserUnit.Offset, UserUnit.Resolution,value);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Absolute, value));
            }
        }
		
		public string UserUnitName
		{
			get
			{
                return UserUnit.Name;
			}
			set
			{
                // Same rebuild pattern, with only the name replaced.
                UserUnit = new UserUnit(UserUnit.BitmaskValue, value, UserUnit.BaseUnit, UserUnit.Slope, UserUnit.Offset, UserUnit.Resolution, UserUnit.Absolute);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserUnit1Name, value));
			}
		}

		#endregion

        

		#region Image implementation

		public override Image Image 
		{ 
			get 
			{
				return Resources.Pressure_48;
			} 
		} 
		#endregion
		#region Enabled implementation

		public override bool Enabled  
		{ 
			get 
			{
				return base.Enabled;
			} 
			set 
			{
				// Every assignment throws, so a pressure module always keeps the base class's
				// Enabled value.
				throw new NotSupportedException("ModulePressure does not support disabling a module");
			} 
		} 
		#endregion

        #region diplay digits management
        /// <summary>
        /// On the APM fixture, precision comes from the device and is cached per instance. The
        /// table is created before InitUnitsAndPrecision runs, so a query that fails leaves it
        /// empty and is not retried by later calls, and those calls return 0. On other chassis
        /// types the model name is matched case-insensitively against groups of aliases, each group
        /// sharing one static table, and "BARO" or an unlisted model returns 0.
        /// </summary>
        public override int GetPrecision(GarvoNia.Common.Unit.Units unit)
        {
            int precision = 0;
            if (_chassis.GetType() == typeof(GarvoNia.Chassis.ChassisAPMFixture))
            {
                if (_modulePrecision == null)
                {
                    _modulePrecision = new Hashtable();
                    this.InitUnitsAndPrecision();
                }

                if (_modulePrecision.ContainsKey(unit))
                {
                    precision = (int)(_modulePrecision[unit]);
                }
            }
            else
            {
				switch (Model.ToUpper())
				{
					case "3945-1":
					case "30PSI":
					case "3BAR":
					case "300KPA":
					case "3KG":
					case "APM003C":
					    precision = (int) ModulePressure.s_ht3945_1Precision[unit];
					    break;
					case "3945-2":
					case "100PSI":
					case "10BAR":
					case "1MPA":
					case "10KG":
					case "APM010C":
					    precision = (int) ModulePressure.s_ht3945_2Precision[unit];
					    break;
					case "3945-3":
					case "300PSI":
					case "30BAR":
					case "3MPA":
					case "30KG":
					case "APM030C":
					    precision = (int) ModulePressure.s_ht3945_3Precision[unit];
					    break;
					case "3945-4":
					case "1KPSI":
					case "100BAR":
					case "10MPA":
					case "100KG":
					case "APM100G":
					    precision = (int) ModulePressure.s_ht3945_4Precision[unit];
					    break;
					case "3945-5":
					case "3KPSI":
					case "300BAR":
					case "30MPA":
					case "300KG":
					case "APM300G":
					    precision = (int) ModulePressure.s_ht3945_5Precision[unit];
					    break;
					case "3945-6":
					case "3945-7":
					case "10KPSI":
					case "15KPSI":
					case "700BAR":
					case "1KBAR":
					case "70MPA":
					case "100MPA":
					case "700KG":
					case "1KKG":
					case "APM700G":
					case "APM01KG":
					    precision = (int) ModulePressure.s_ht3945_6Precision[unit];
					    break;
					case "BARO":
					    break;
				}
            }

            return precision;
        }
        /// <summary>
        /// for using the fixture
        /// </summary>
        protected virtual void InitUnitsAndPrecision()
        {
            // Called with an existing table, it clears it, so a refresh fully replaces what an
            // earlier query returned.
            if (_modulePrecision == null)
            {
                _modulePrecision = new Hashtable();
            }
            _modulePrecision.Clear();
            // These two checks throw to the caller, because they come before the try block that
            // traces and swallows the later errors.
            if (_chassis.GetType() != typeof(GarvoNia.Chassis.ChassisAPMFixture))
            {
                throw new InvalidOperationException("GetPrecisionFromModule only supported on nVision Chassis");
            }
            if (!_chassis.Connected)
            {
                throw new InvalidOperationException("not Connected to chassis COM port");
            }
            try
            {
                // The plain DIGITS? reply must parse as the number of entries; each entry is then
                // fetched one at a time by its 1-based index.
                string reading = _chassis.ReadString("DIGITS?\r", string.Empty);
                if (string.IsNullOrWhiteSpace(reading))
                {
                    throw new InvalidOperationException(string.Format("DIGITS? failed",new object []{}));
                }
                
                int count=0;
                if (Int32.TryParse(reading, out count))
                {
                	
                	// 1 based
                	for(int i = 1;i <= count;i++)
                	{
                		try
                	    {
                	    	reading = _chassis.ReadString(string.Format("DIGITS? {0}\r", i), string.Empty);
                	    	if (string.IsNullOrWhiteSpace(reading))
                	    	{
                	    		continue;	
                	    	}
                	    	// An entry is used only when its reply splits on a single space into
                	    	// exactly two parts, a unit name then an integer. Malformed entries
                	    	// and exceptions are skipped, so one bad entry does not stop the rest
                	    	// of the loop.
                	    	string [] arrSplit = reading.Split(new char[] { ' ' });
                	    	if (arrSplit.Count() == 2)
                	    	{
                	    		string strUnit = arrSplit[0];
                	    		string strPrecision = arrSplit[1];
                	    		int precision = 0;
                	    		GarvoNia.Common.Unit.Units unit = Unit.FromString(strUnit);
                	    		if (Int32.TryParse(strPrecision, out precision))
                	    		{
	                	    		// A repeated unit overwrites the earlier precision, so the
	                	    		// last entry reported for that unit wins.
	                	    		if (!_modulePrecision.Contains(unit))
	                	    		{
	                	    			_modulePrecision.Add(unit, precision);
	                	    		}
	                    			else
	                    			{
	                    				_modulePrecision[unit] = precision;
	                    			}
                    			}
                	    	}
                		}
                	    catch (Exception)
                	    {
                	    }
                	}
                	 
                }
                else
                {
                    // This is caught by the catch block below and only traced, leaving the table
                    // empty.
                    throw new InvalidOperationException(string.Format("DIGITS? failed.  Did not return a number {0}", reading));
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
        }

        /// <summary>
        /// Chooses a tolerance by the band MaxPressure falls in: for example, 300 gives 0.0075,
        /// 1000 gives 0.015, 10000 gives 0.03, and 15001 or more gives NaN. An unset MaxPressure
        /// (NaN) throws instead of returning a band.
        /// </summary>
        public override double GetZeroOffsetTolerance()
        {
            double retRes = double.NaN;

            if (double.IsNaN(MaxPressure))
                throw new InvalidOperationException();

            if (MaxPressure < 436)//manual said <0.0004265521771
            {
                retRes = 0.0075;
            }
            else if (MaxPressure < 4352)//manual said <0.0042601939092
            {
                retRes = 0.015;
            }
            else if (MaxPressure < 15001)//manual said <0.014633385263
            {
                retRes = 0.03;
            }
            else
            {
                //over 15M Pa
                retRes = double.NaN;
            }
            return retRes;
        }
        /// <summary>
        /// Fills the six static model tables once each, and each is built only while still null.
        /// They cover the twelve fixed units only, so user units have no entry.
        /// </summary>
        protected virtual void InitPrecision()
        {
            if (ModulePressure.s_ht3945_1Precision == null)
            {
				ModulePressure.s_ht3945_1Precision = new Hashtable {
					{ GarvoNia.Common.Unit.Units.PSIA, 3 },
					{ GarvoNia.Common.Unit.Units.atm, 4 },
					{ GarvoNia.Common.Unit.Units.bar, 3 },
					{ GarvoNia.Common.Unit.Units.cmH2O4C, 2 },
					{ GarvoNia.Common.Unit.Units.cmH2O68F, 2 },
					{ GarvoNia.Common.Unit.Units.cmH2O60F, 2 },
					{ GarvoNia.Common.Unit.Units.g_cm2, 2 },
					{ GarvoNia.Common.Unit.Units.inH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.KG_cm2, 2 },
					{ GarvoNia.Common.Unit.Units.kPa, 4 },
					{ GarvoNia.Common.Unit.Units.MPa, 1 },
					{ GarvoNia.Common.Unit.Units.mmH2O_68F, 0 }
				};
            }
            if (ModulePressure.s_ht3945_2Precision == null)
            {
				ModulePressure.s_ht3945_2Precision = new Hashtable {
					{ GarvoNia.Common.Unit.Units.PSIA, 3 },
					{ GarvoNia.Common.Unit.Units.atm, 4 },
					{ GarvoNia.Common.Unit.Units.bar, 2 },
					{ GarvoNia.Common.Unit.Units.cmH2O4C, 1 },
					{ GarvoNia.Common.Unit.Units.cmH2O68F, 1 },
					{ GarvoNia.Common.Unit.Units.cmH2O60F, 1 },
					{ GarvoNia.Common.Unit.Units.g_cm2, 1 },
					{ GarvoNia.Common.Unit.Units.inH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.KG_cm2, 2 },
					{ GarvoNia.Common.Unit.Units.kPa, 4 },
					{ GarvoNia.Common.Unit.Units.MPa, 1 },
					{ GarvoNia.Common.Unit.Units.mmH2O_68F, 5 }
				};
            }
            if (ModulePressure.s_ht3945_3Precision == null)
            {
				ModulePressure.s_ht3945_3Precision = new Hashtable {
					{ GarvoNia.Common.Unit.Units.PSIA, 2 },
					{ GarvoNia.Common.Unit.Units.atm, 3 },
					{ GarvoNia.Common.Unit.Units.bar, 2 },
					{ GarvoNia.Common.Unit.Units.cmH2O4C, 1 },
					{ GarvoNia.Common.Unit.Units.cmH2O68F, 1 },
					{ GarvoNia.Common.Unit.Units.cmH2O60F, 1 },
					{ GarvoNia.Common.Unit.Units.g_cm2, 1 },
					{ GarvoNia.Common.Unit.Units.inH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.KG_cm2, 1 },
					{ GarvoNia.Common.Unit.Units.kPa, 3 },
					{ GarvoNia.Common.Unit.Units.MPa, 0 },
					{ GarvoNia.Common.Unit.Units.mmH2O_68F, 4 }
				};
            }
            if (ModulePressure.s_ht3945_4Precision == null)
            {
				ModulePressure.s_ht3945_4Precision = new Hashtable {
					{ GarvoNia.Common.Unit.Units.PSIA, 1 },
					{ GarvoNia.Common.Unit.Units.atm, 2 },
					{ GarvoNia.Common.Unit.Units.bar, 1 },
					{ GarvoNia.Common.Unit.Units.cmH2O4C, 0 },
					{ GarvoNia.Common.Unit.Units.cmH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.cmH2O60F, 0 },
					{ GarvoNia.Common.Unit.Units.g_cm2, 0 },
					{ GarvoNia.Common.Unit.Units.inH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.KG_cm2, 1 },
					{ GarvoNia.Common.Unit.Units.kPa, 3 },
					{ GarvoNia.Common.Unit.Units.MPa, 0 },
					{ GarvoNia.Common.Unit.Units.mmH2O_68F, 4 }
				};
            }
            if (ModulePressure.s_ht3945_5Precision == null)
            {
				ModulePressure.s_ht3945_5Precision = new Hashtable {
					{ GarvoNia.Common.Unit.Units.PSIA, 1 },
					{ GarvoNia.Common.Unit.Units.atm, 2 },
					{ GarvoNia.Common.Unit.Units.bar, 1 },
					{ GarvoNia.Common.Unit.Units.cmH2O4C, 0 },
					{ GarvoNia.Common.Unit.Units.cmH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.cmH2O60F, 0 },
					{ GarvoNia.Common.Unit.Units.g_cm2, 0 },
					{ GarvoNia.Common.Unit.Units.inH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.KG_cm2, 0 },
					{ GarvoNia.Common.Unit.Units.kPa, 2 },
					{ GarvoNia.Common.Unit.Units.MPa, 0 },
					{ GarvoNia.Common.Unit.Units.mmH2O_68F, 3 }
				};
            }
            if (ModulePressure.s_ht3945_6Precision == null)
            {
				ModulePressure.s_ht3945_6Precision = new Hashtable {
					{ GarvoNia.Common.Unit.Units.PSIA, 0 },
					{ GarvoNia.Common.Unit.Units.atm, 2 },
					{ GarvoNia.Common.Unit.Units.bar, 0 },
					{ GarvoNia.Common.Unit.Units.cmH2O4C, 0 },
					{ GarvoNia.Common.Unit.Units.cmH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.cmH2O60F, 0 },
					{ GarvoNia.Common.Unit.Units.g_cm2, 0 },
					{ GarvoNia.Common.Unit.Units.inH2O68F, 0 },
					{ GarvoNia.Common.Unit.Units.KG_cm2, 0 },
					{ GarvoNia.Common.Unit.Units.kPa, 2 },
					{ GarvoNia.Common.Unit.Units.MPa, 0 },
					{ GarvoNia.Common.Unit.Units.mmH2O_68F, 3 }
				};
            }
        }
        #endregion
        /// <summary>
		/// Sends the zero command to the module.
		/// </summary>
		/// <returns>True if the zero command was accepted.</returns>
		public bool PerformZero()
		{
			bool bRet = false;
			// Both preconditions throw to the caller; errors after this point are only traced and
			// turn into a false result.
			if(_chassis.GetType() != typeof(ChassisnVision))
			{
				throw new InvalidOperationException("PerformZero only supported on nVision Chassis");
			}
			if(!_chassis.Connected)
			{
				throw new InvalidOperationException("not Connected to chassis COM port");
			}
			try
			{
				int iError;
				string strResults;
				// For slot 3 the command is kstrModuleCommand followed by "ZERo! 3 HEX".
				string strWriteCommand = String.Format("{0}{1} {2} HEX", kstrModuleCommand, "ZERo!", SlotNumber);
				bool bRead = _chassis.ReadString(strWriteCommand, string.Empty, out iError, out strResults);
				// A reply that arrives with a negative error code is thrown, with the code
				// formatted as eight hex digits, and then caught below, so the caller sees false
				// plus a trace entry. If no reply is read, false is returned without a trace.
				if(bRead && iError < 0)
				{
                    throw new InvalidOperationException(String.Format("ZERO! failed with {0:X8}", iError));
				}
				bRet = bRead;
			}
			catch(Exception ex)
			{
				bRet = false;
				Trace.TraceError(ex.Message);
			}

			return bRet;
		}
        #region GetModuleSettings
        /// <summary>
        /// Takes a snapshot of the current values from the bag, wrapping the base settings in
        /// PMSettings and adding the zero limit and the user unit, whose absolute flag becomes the
        /// text "Absolute" or "Gauge".
        /// </summary>
        public override ModuleSettings GetModuleSettings()
        {
            UserDefinedUnitElement userUnitElement = new UserDefinedUnitElement()
            {
                UserFactor = UserUnitSlope,
                UserOffset = UserUnitOffset,
                Name = UserUnitName,
                Resolution = UserUnitResolution,
                SourcePressure = (UserUnitAbsolute ? "Absolute" : "Gauge")
            };
            ModuleSettings settings = new PMSettings(base.GetModuleSettings())
            {
                ZeroLimit = this.ZeroLimit,
                UserDefinedUnit = userUnitElement
            };
            return (settings);
        }

        #endregion
        #endregion
        #endregion
        #region BMC
	    /// <summary>
	    /// Per-instance precision by unit, used only on the APM fixture path and filled from the
	    /// DIGITS? replies.
	    /// </summary>
	    protected Hashtable _modulePrecision = null;

	    /// <summary>
	    /// Shared by all instances and filled by InitPrecision; each of the six tables serves one
	    /// alias group in GetPrecision, in the same numbered order.
	    /// </summary>
	    private static Hashtable s_ht3945_1Precision;

	    private static Hashtable s_ht3945_2Precision;

	    private static Hashtable s_ht3945_3Precision;

	    private static Hashtable s_ht3945_4Precision;

	    private static Hashtable s_ht3945_5Precision;

	    private static Hashtable s_ht3945_6Precision;
	    #endregion
	}
}
