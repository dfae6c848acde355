/*
 * Models a plug-in module whose persisted settings live in a PropBag keyed by the PROPKEY_
 * constants. Each setting has a protected underscore accessor and a public wrapper. The accessor
 * reads the bag, falling back to a fixed default when the key is absent, or creates or sets the
 * entry. The wrapper validates or truncates the value, writes through the accessor and raises
 * LANMEREX_PropertyChanged. Derived classes supply the bag key, product ID, length limits, image
 * and read/write routines, while change tracking rests on the bag: HasChanges counts entries
 * changed since the last write and ClearChanges restores them.
 */
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace GarvoNia.Modules
{
    /// <summary>
    /// Base for a plug-in module. Every persisted setting lives in the PropBag under a PROPKEY_
    /// key; the protected underscore accessors read and write the bag, and the public wrappers add
    /// length checks and raise LANMEREX_PropertyChanged.
    /// </summary>
    public abstract class ModuleBase
    {
        public enum ModuleTypes : byte
        {
            Empty = 0xFF,
            Chassis = 0,
            Pressure = 1,
            RTD100 = 2,
            MA20 = 3,
            BARO = 4,
            MA20Plus = 5,
            MSA = 6,
            AnalogModule = 7,
            Electrical = 8,
            Measurement = 64,
            Unknown = 127
        }
        public enum SensorTypes : byte
        {
            Undefined = 0x00,
            Pressure = 0x01,
            Current = 0x02,
            Voltage = 0x03,
            Temperature = 0x04,
            Humidity = 0x05,
            Barometric = 0x06,
            Unknown = 127
        }

        /// <summary>
        /// Raised by OnPropertyChanged after a public setter has stored its value; the args carry
        /// this module, a Prop identifier and the new value.
        /// </summary>
        public event LANMEREX_PropertyChangedEventHandler LANMEREX_PropertyChanged;
        /// <summary>
        /// Holds every persisted setting; set up once in the constructor and exposed read-only
        /// through PropBag.
        /// </summary>
        protected PropBag _propBag;
        private byte _SlotNumber;
        public PropBag PropBag { get { return _propBag; } }
        public byte SlotNumber
        {
            get { return _SlotNumber; }
            protected set { _SlotNumber = value; }
        }
        public abstract string GetPropBagKey { get; }
        public const string PROPKEY_MODULETYPE = "PROPKEY_MODULETYPE";
        public const string PROPKEY_SERIAL_NUMBER = "PROPKEY_SERIAL_NUMBER";
        public const string PROPKEY_CERT_NUM = "PROPKEY_CERT_NUM";
        public const string PROPKEY_CALDATE = "PROPKEY_CALDATE";
        public const string PROPKEY_CALDUEDATE = "PROPKEY_CALDUEDATE";
        public const string PROPKEY_DEFAULTUNIT = "PROPKEY_DEFAULTUNIT";
        public const string PROPKEY_MODEL = "PROPKEY_MODEL";
        public const string PROPKEY_USERSPAN = "PROPKEY_USERSPAN";
        public const string PROPKEY_USEROFFSET = "PROPKEY_USEROFFSET";
        public const string PROPKEY_FIRMWARE_VERSION = "PROPKEY_FIRMWARE_VERSION";
        public const string PROPKEY_MESSAGESTORE = "PROPKEY_MESSAGESTORE";
        public const string PROPKEY_CALCERTNUMBER = "PROPKEY_CALCERTNUMBER";
        public const string PROPKEY_ENABLEDUNITS = "PROPKEY_ENABLEDUNITS";


        /// <summary>
        /// Per-setting validity flags fed by UpdateValid; IsUpdatingValid reads true only when
        /// every recorded flag is true.
        /// </summary>
        private Dictionary<string, bool> _updateValidDictionary = new Dictionary<string, bool>();

        /// <summary>
        /// Adds the flag on first use of a name and overwrites it afterwards, so repeated calls for
        /// one setting keep only the latest status.
        /// </summary>
        public void UpdateValid(string settingName, bool status)
        {
            if (!_updateValidDictionary.ContainsKey(settingName))
            {
                _updateValidDictionary.Add(settingName, status);
            }
            else
            {
                _updateValidDictionary[settingName] = status;
            }
        }
        public bool IsUpdatingValid
        {
            get
            {
                // LINQ All returns true for an empty dictionary, so a module with no recorded
                // flags counts as valid.
                return _updateValidDictionary.All(a => a.Value);
            }
        }
        /// <summary>
        /// Rolls back unsaved edits by copying each changed bag entry's last written value over its
        /// current value. Only bag entries are restored, and no PropertyChanged event is raised for
        /// the restored values.
        /// </summary>
        public void ClearChanges()
        {
            foreach (PropObject p in PropBag.ChangedPropObjFromLastWritten)
            {
                p.CurrentValue = p.LastWrittenValue;
            }
        }

       
        public enum ModuleFirmwareState
        {
            Operational = 0,
            Corrupt,
            NoCode
        }
        protected DateTime _dtSummaryRead = DateTime.MinValue;
        protected string _firmwareVersion = string.Empty;
        /// <summary>
        /// Starts empty and is replaced by derived classes; AvailableUnits exposes it read-only and
        /// the EnabledUnits setter validates against it.
        /// </summary>
        protected List<Unit> _availableUnits = new List<Unit>();

        /// <summary>
        /// Stays NoCode until a derived class assigns FirmwareState.
        /// </summary>
        private ModuleFirmwareState _firmwareState = ModuleFirmwareState.NoCode;

        protected static NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        public abstract ProductIDs ProductID { get; }

        /// <summary>
        /// Length limits checked by the SerialNumber and Model setters; a longer value makes them
        /// throw InvalidOperationException before anything is stored.
        /// </summary>
        protected abstract byte MaxSerialNumber { get; }
        protected abstract byte MaxModel { get; }



        public abstract bool WriteChanges();
        public abstract bool ReadDetails();
        public abstract bool ReadSummary();
        public abstract Image Image { get; }


        /// <summary>
        /// GetPropBagKey is virtual and is read here, so a derived override runs before the derived
        /// constructor body and must not depend on fields that body sets.
        /// </summary>
        public ModuleBase(ModuleTypes type)
        {
            // Derived field initializers run before this constructor body, so a derived class that
            // assigns _propBag in an initializer keeps its own bag; otherwise one is created from
            // GetPropBagKey.
            if (_propBag == null)
            {
                _propBag = new PropBag(GetPropBagKey);
            }
           
            // With the base Type setter this stores PROPKEY_MODULETYPE, so the key is present once
            // construction finishes.
            Type = type;

        }
        /// <summary>
        /// Reads the stored PropEnum back as a ModuleTypes value, returning Chassis when the key is
        /// absent.
        /// </summary>
        protected ModuleTypes _type
        {
            get
            {
                ModuleTypes mt = ModuleTypes.Chassis;
                if (PropBag.Contains(PROPKEY_MODULETYPE))
                {
                    mt = (ModuleTypes)PropBag.GetCurrentValue(PROPKEY_MODULETYPE);
                }
                return mt;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropEnum), PROPKEY_MODULETYPE, false, value);
            }
        }

        public virtual ModuleTypes Type
        {
            get
            {
                return _type;
            }
            internal set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Fetches the PropString entry itself and returns its CurrentValue, or an empty string
        /// when the key is absent. The setter passes true as the third CreatePropertyOrSetValue
        /// argument, as the model setter does, where the other settings pass false.
        /// </summary>
        protected string _serialNumber
        {
            get
            {
                if (PropBag.Contains(PROPKEY_SERIAL_NUMBER))
                {
                    PropString propStr = (PropString)PropBag.GetProperty(PROPKEY_SERIAL_NUMBER);
                    return (string)propStr.CurrentValue;
                }
                return string.Empty;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_SERIAL_NUMBER, true, value);
            }
        }

        public virtual string SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            internal set
            {
                // With a limit of 7, "ABC1234" is stored and "ABC12345" throws; a null value fails
                // at the Length read with NullReferenceException.
                if (value.Length > MaxSerialNumber)
                {
                    throw new InvalidOperationException(
                        string.Format("Serial number must be {0} characters or less", this.MaxSerialNumber));
                }
                _serialNumber = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.SerialNumber, value));
            }
        }

        protected string _certNum
        {
            get
            {
                if (!PropBag.Contains(PROPKEY_CERT_NUM))
                {
                    return string.Empty;
                }
                return (string)PropBag.GetCurrentValue(PROPKEY_CERT_NUM);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_CERT_NUM, false, value);
            }
        }

        /// <summary>
        /// Stored under PROPKEY_CERT_NUM with no length limit; CertificateNumber uses a different
        /// key yet raises the same Prop.CalCertNumber, so listeners cannot tell the two apart by
        /// Prop.
        /// </summary>
        public string CalibrationCertNumber
        {
            get
            {
                return _certNum;
            }
            set
            {
                _certNum = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.CalCertNumber, value));
            }
        }

        /// <summary>
        /// Falls back to DateTime.Now when the key is absent, so an unset date reads as the current
        /// moment and differs on every read.
        /// </summary>
        protected DateTime _calDate
        {
            get
            {
                if (PropBag.Contains(PROPKEY_CALDATE))
                {
                    return (DateTime)PropBag.GetCurrentValue(PROPKEY_CALDATE);
                }
                return DateTime.Now;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropDateTime), PROPKEY_CALDATE, false, value);
            }
        }

        public DateTime CalibrationDate
        {
            get
            {
                return _calDate;
            }
            set
            {
                _calDate = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.CalDate, value));

            }
        }

        /// <summary>
        /// Same DateTime.Now fallback as _calDate when no due date is stored.
        /// </summary>
        protected DateTime _calDueDate
        {
            get
            {
                if (PropBag.Contains(PROPKEY_CALDUEDATE))
                {
                    return (DateTime)PropBag.GetCurrentValue(PROPKEY_CALDUEDATE);
                }
                return DateTime.Now;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropDateTime), PROPKEY_CALDUEDATE, false, value);
            }
        }

        public DateTime CalibrationDueDate
        {
            get
            {
                return _calDueDate;
            }
            set
            {
                _calDueDate = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.CalDueDate, value));
            }
        }

        /// <summary>
        /// Returns null when no default unit has been stored, so callers of DefaultUnit must allow
        /// for null.
        /// </summary>
        protected Unit _defaultUnit
        {
            get
            {
                if (PropBag.Contains(PROPKEY_DEFAULTUNIT))
                {
                    return (Unit)PropBag.GetCurrentValue(PROPKEY_DEFAULTUNIT);
                }
                return null;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropUnit), PROPKEY_DEFAULTUNIT, false, value);
            }
        }

        public Unit DefaultUnit
        {
            get
            {
                return _defaultUnit;
            }
            set
            {
                _defaultUnit = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.DefaultUnit, value));
            }
        }

        /// <summary>
        /// Plain auto-property kept outside the bag, so HasChanges does not count it and
        /// ClearChanges does not restore it.
        /// </summary>
        public int Position { get; set; }

        public virtual string ModelNameAndPosition
        {
            get
            {
                string position = string.Empty;
                // Slot 1 gives "Lower: " and slot 2 "Upper: "; any other slot, including 0, gives
                // the bare model, e.g. slot 2 with model "X" yields "Upper: X".
                switch (this.SlotNumber)
                {
                    case 1:
                        position = "Lower: ";
                        break;
                    case 2:
                        position = "Upper: ";
                        break;
                    default:
                        break;
                }
                return position + Model;
            }
        }

        public string _Model
        {
            get
            {
                if (PropBag.Contains(PROPKEY_MODEL))
                {
                    PropString p = (PropString)PropBag.GetProperty(PROPKEY_MODEL);
                    return (string)p.CurrentValue;
                }
                return string.Empty;
            }
            // Removes the existing entry before creating it again, then raises Prop.Model itself;
            // because the Model setter raises Prop.Model again after calling this, one assignment
            // through Model notifies listeners twice.
            internal set
            {
                PropBag.RemoveProperty(PROPKEY_MODEL);
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_MODEL, true, value);
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Model, value));
            }
        }
        public virtual string Model
        {
            get
            {
                return _Model;
            }
            protected set
            {
                // The limit is inclusive: with MaxModel 10 a 10-character value is stored and an
                // 11-character value throws; a null value fails at the Length read.
                if (value.Length <= MaxModel)
                {
                    _Model = value;
                    this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Model, value));
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format("Model length must be {0} characters or less", this.MaxModel));

                }
            }
        }

        /// <summary>
        /// Defaults to 1.0 when the key is absent; the setter stores the value as a PropSingle.
        /// </summary>
        protected float _userSpan
        {
            get
            {
                if (!PropBag.Contains(PROPKEY_USERSPAN))
                {
                    return 1.0f;
                }
                return (float)PropBag.GetCurrentValue(PROPKEY_USERSPAN);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropSingle), PROPKEY_USERSPAN, false, value);
            }
        }
        public float UserSpan
        {
            get
            {
                return _userSpan;
            }
            set
            {
                _userSpan = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserSpan, value));

            }
        }


        /// <summary>
        /// Defaults to 0.0 when the key is absent.
        /// </summary>
        protected float _userOffset
        {
            get
            {
                if (!PropBag.Contains(PROPKEY_USEROFFSET))
                {
                    return 0.0f;
                }
                return (float)PropBag.GetCurrentValue(PROPKEY_USEROFFSET);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropFloat), PROPKEY_USEROFFSET, false, value);
            }
        }
        public float UserOffset
        {
            get
            {
                return _userOffset;
            }
            set
            {
                _userOffset = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.UserOffset, value));
            }
        }

        /// <summary>
        /// These firmware getters have no fallback value; the entry they read is created by the
        /// FirmwareVersion setter, which wraps the string in a Firmware object.
        /// </summary>
        public int FirmwareVersionMajor
        {
            get
            {
                return ((Firmware)((PropFirmware)PropBag.GetProperty(PROPKEY_FIRMWARE_VERSION)).CurrentValue).FirmwareVersionMajor;
            }
        }
        public int FirmwareVersionMinor
        {
            get
            {
                return ((Firmware)((PropFirmware)PropBag.GetProperty(PROPKEY_FIRMWARE_VERSION)).CurrentValue).FirmwareVersionMinor;
            }
        }
        public virtual string FirmwareVersion
        {
            get
            {
                string ver = ((Firmware)((PropFirmware)PropBag.GetProperty(PROPKEY_FIRMWARE_VERSION)).CurrentValue).FirmwareVersion;
                // Everything from the last '.' onward is dropped: "1.2.3" reads back as "1.2" and
                // "1.2" as "1", while a version with no dot is returned unchanged.
                int decimalPosition = ver.LastIndexOf('.');
                if (decimalPosition != -1)
                {
                    ver = ver.Substring(0, decimalPosition);
                }
                return ver;
            }
            protected set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropFirmware), PROPKEY_FIRMWARE_VERSION, false, new Firmware(value));
            }
        }

        /// <summary>
        /// True when any bag entry has changed since the last write; values kept in plain fields do
        /// not count.
        /// </summary>
        public virtual bool HasChanges
        {
            get
            {
                return PropBag.ChangedPropObjFromLastWritten.Count > 0;
            }
        }

        /// <summary>
        /// True only when master is non-empty and every subset element Equals some master element.
        /// An empty subset against a non-empty master yields true, while an empty master yields
        /// false even for an empty subset. Example: master {A, B} with subset {B, A, A} gives true;
        /// subset {C} stops at its first element and gives false.
        /// </summary>
        private static bool IsSubset(ReadOnlyCollection<Unit> master, List<Unit> subset)
        {
            bool isSubset = false;
            if (master.Count > 0)
            {
                isSubset = true;
            }

            for (int i = 0; i < subset.Count && isSubset; i++)
            {
                isSubset = false;
                for (int j = 0; j < master.Count; j++)
                {
                    if (subset[i].Equals(master[j]))
                    {
                        isSubset = true;
                        break;
                    }
                }
            }
            return isSubset;
        }
        private static bool IsEqual(List<Unit> a, List<Unit> b)
        {
            bool isEqual = a.Count == b.Count;
            for (int i = 0; i < a.Count && isEqual; i++)
            {
                isEqual = false;
                for (int j = 0; j < b.Count; j++)
                {
                    if (b[j].Equals(a[i]))
                    {
                        isEqual = true;
                        break;
                    }
                }
            }
            return isEqual;
        }

        /// <summary>
        /// Returns null rather than an empty string when the key is absent, and GetModuleSettings
        /// passes that null on.
        /// </summary>
        protected string _messageStore
        {
            get
            {
                if (!PropBag.Contains(PROPKEY_MESSAGESTORE))
                { return null; }

                return (string)PropBag.GetCurrentValue(PROPKEY_MESSAGESTORE);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_MESSAGESTORE, false, value);
            }
        }

        public virtual string MessageStore
        {
            get
            {
                return _messageStore;
            }
            set
            {
                // Truncates instead of throwing: a 40-character value keeps its first 32
                // characters. A null value fails at the Length read.
                if (value.Length > 32)
                {
                    value = value.Substring(0, 32);

                }
                _messageStore = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.MessageStore, value));
            }
        }
        protected string _certificateNumber
        {
            get
            {
                if (!PropBag.Contains(PROPKEY_CALCERTNUMBER))
                { return null; }
                return (string)PropBag.GetCurrentValue(PROPKEY_CALCERTNUMBER);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_CALCERTNUMBER, false, value);
            }
        }

        public virtual string CertificateNumber
        {
            get
            {
                return _certificateNumber;
            }
            set
            {
                // Cuts to 16 characters, e.g. a 20-character value keeps its first 16, and stores
                // it under PROPKEY_CALCERTNUMBER.
                if (value.Length > 16)
                {
                    value = value.Substring(0, 16);
                }
                _certificateNumber = value;
                this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.CalCertNumber, value));
            }
        }

        /// <summary>
        /// Has no fallback value; the entry is created by this setter, which EnabledUnits feeds.
        /// </summary>
        protected List<Unit> _enabledUnits
        {
            get
            {
                return (List<Unit>)PropBag.GetCurrentValue(PROPKEY_ENABLEDUNITS);
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropUnitList), PROPKEY_ENABLEDUNITS, false, value);
            }

        }
        public virtual List<Unit> EnabledUnits
        {
            get
            {
                return _enabledUnits;
            }
            set
            {
                // A list holding any unit outside AvailableUnits is dropped with no event and no
                // exception; while AvailableUnits is empty, every list is rejected, even an empty
                // one.
                if (ModuleBase.IsSubset(this.AvailableUnits, value))
                {
                    _enabledUnits = value;
                    this.OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.EnabledUnits, value));
                }
            }
        }
        protected virtual void OnPropertyChanged(LANMEREX_PropChangedEventArgs e)
        {
            // Copying the delegate to a local before the null check means a handler removed on
            // another thread between check and call cannot cause a null invocation.
            LANMEREX_PropertyChangedEventHandler handler = LANMEREX_PropertyChanged;
            if (handler != null)
            {
                handler(e);
            }
        }
        public virtual ReadOnlyCollection<Unit> AvailableUnits
        {
            get
            {
                // AsReadOnly wraps the current list object, so the view shows later edits to that
                // list but not a later replacement of _availableUnits.
                return _availableUnits.AsReadOnly();
            }
        }

        public virtual System.Windows.Media.ImageSource ImageSource
        {
            get
            {
                // Builds a new GDI bitmap and HBITMAP on every read, and releases both before
                // returning.
                return GarvoNia.Chassis.ChassisBase.ToImageSource(this.Image);
            }
        }
        public ModuleFirmwareState FirmwareState
        {
            get { return _firmwareState; }

            protected set { _firmwareState = value; }
        }

        /// <summary>
        /// Snapshots the bag-backed values into a ModuleSettings object, turning each enabled unit
        /// into its ShortName in order, e.g. two enabled units become a two-element string array.
        /// The loop walks EnabledUnits directly, so that entry must already be in the bag.
        /// </summary>
        public virtual Modules.nVisionModules.Settings.ModuleSettings GetModuleSettings()
        {
           List<string> enabledUnits =  new List<string>();
            foreach (Unit u in this.EnabledUnits)
            {
                enabledUnits.Add(u.ShortName);
            }
            Modules.nVisionModules.Settings.ModuleSettings settings = new Modules.nVisionModules.Settings.ModuleSettings()
            {
                MessageStore = this.MessageStore,
                CalDueDate = this.CalibrationDueDate,
                CalibratedOnDate = this.CalibrationDate,
                EnabledUnits = enabledUnits.ToArray()
            };
            return settings;

        }
    }
}
