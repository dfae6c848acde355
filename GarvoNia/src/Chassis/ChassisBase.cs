/*
 * Provides the shared base for chassis devices. Derived classes supply device I/O through abstract
 * members, while this class keeps connection state, a property bag of chassis settings, the module
 * list and a queue of pending firmware files keyed by module number. The state, message store,
 * firmware version and firmware queue all live in the property bag, so HasChanges and ClearChanges
 * work from the bag together with the modules' own change flags. Exchanges on the CommBase channel
 * are bracketed by BeginTransaction and EndTransaction, as Disconnect does before it flushes and
 * closes. Changes are announced through INotifyPropertyChanged, a LANMEREX property event, a
 * connection event and a firmware progress event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Reflection;
using System.Diagnostics;

using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Chassis.Common.Util;
using static GarvoNia.Chassis.Common.Util.FirmwareManager;
using GarvoNia.Common;
using GarvoNia.Common.Communication;

using GarvoNia.Modules;

using NLog;

namespace GarvoNia.Chassis
{
    public abstract class ChassisBase : IChassisModular, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// States are stored in the property bag under PROPKEY_CHASSIS_STATE, and State reports
        /// Initializing when none has been stored.
        /// </summary>
        public enum ChassisState {Unknown, ProgramCorrupt, PowerOff, Operational, UpdatingFirmware, Locked, Initializing};
        protected const string PROPKEY_CHASSIS = "PROPKEY_CHASSIS";
        public const string PROPKEY_CHASSIS_STATE = "PROPKEY_CHASSIS_STATE";
        /// <summary>
        /// Channel used for every device exchange. It is null after the default constructor, so
        /// port names read empty, transactions fail and Disconnect skips flushing and closing.
        /// </summary>
        protected CommBase _comm;
        /// <summary>
        /// Backing flag for Connected. Disconnect checks it so its teardown runs once per
        /// connection.
        /// </summary>
        private bool _connected = false;

        public const string PROPKEY_MESSAGESTORE = "PROPKEY_MESSAGESTORE";
        public const string PROPKEY_FIRMWARE_VERSION = "PROPKEY_FIRMWARE_VERSION";
        public const string PROPKEY_HAS_FIRMWARE_UPDATE = "PROPKEY_HAS_FIRMWARE_UPDATE";
        /// <summary>
        /// Bag key of the sorted list of pending firmware files, keyed by module number; see
        /// _firmwareList.
        /// </summary>
        public const string PROPKEY_FIRMWARE_LIST = "PROPKEY_FIRMWARE_LIST";

        #region Members
        protected PropBag _propBag = new PropBag(PROPKEY_CHASSIS);               // Chassis properties
        /// <summary>
        /// Modules found on the chassis. Disconnect empties it, and HasChanges and ClearChanges
        /// walk it.
        /// </summary>
        protected List<ModuleBase> _Modules = new List<ModuleBase>(1);

        /// <summary>
        /// Set back to DateTime.MinValue by Disconnect.
        /// </summary>
        protected DateTime _dtSummaryRead = DateTime.MinValue;
        private Semaphore _transaction = new Semaphore(1, 1);
        #endregion Members

        /// <summary>
        /// Native GDI call used by ToImageSource to free the HBITMAP that Bitmap.GetHbitmap
        /// creates.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #region Abstract methods
        /// <summary>
        /// Device-specific operations that each derived chassis implements over its channel.
        /// </summary>
        public abstract bool Ping();
        public abstract bool ReadSummary();
        public abstract bool Connect(bool bReadSummary, bool bReadDetails);
        public abstract void SyncTime();
        public abstract void ReadDetails();
        public abstract bool StillConnected();
        public abstract string QuickSummary { get;}
        public abstract Image Image { get;}
        public abstract string SerialNumber { get; internal set; }
        public abstract string ModelNameAndPosition { get;}
        public abstract string Model { get; internal set; }

        public abstract string MessageStore { get; set;}
        public abstract bool FirmwareUpdateAllowed();

        /// <summary>
        /// Operations addressed by module number, implemented by derived classes.
        /// </summary>
        internal abstract void SensorToPC(int moduleNumber);
        internal abstract void SensorToChassis(int moduleNumber);
        internal abstract bool InvokeBSL(int moduleNumber);
        internal abstract bool ResetBSL(int moduleNumber);
        internal abstract bool SetPassword(int moduleNumber, byte[] password);
        internal abstract bool RxDataBlock(int moduleNumber, int address, byte[] aBytes);
        internal abstract bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf);
        #endregion Abstract methods

        /// <summary>
        /// This returns the ENUM value for this chassis. Must be implemented in derived class.
        /// </summary>
        public abstract ProductIDs ProductID { get; }

        public PropBag PropBag { get { return _propBag; } }

        #region Properties
        /// <summary>
        /// Chassis state
        /// </summary>
        public ChassisBase.ChassisState State
        {
            get
            {
                // Default when no state has been stored yet, for example after either of the first
                // two constructors.
                ChassisState state = ChassisState.Initializing;
                if (_propBag.Contains(PROPKEY_CHASSIS_STATE))
                {
                    state = (ChassisState)PropBag.GetCurrentValue(PROPKEY_CHASSIS_STATE);
                }
                return state;
            }

            internal set
            {
                // Creates the bag entry on first set, so the getter's Contains check succeeds from
                // then on, and raises a HasChanges notification so bound views re-read that
                // property.
                PropBag.CreatePropertyOrSetValue(typeof(PropEnum), PROPKEY_CHASSIS_STATE, false, value);
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Chassis Com Channel
        /// </summary>
        public CommBase Comm
        {
            get { return _comm; }
        }
        #endregion Properties

        #region CTORs
        public ChassisBase()
        {
            // Default CTOR
        }

        /// <summary>
        /// Keeps the given channel and leaves State unset, so State reads as Initializing.
        /// </summary>
        public ChassisBase(ref CommBase comm)
        {
            _comm = comm;
        }

        public ChassisBase(ref CommBase comm, ChassisState fwState)
        {
            _comm = comm;
            // Goes through the internal setter, so the state is stored in the bag; the HasChanges
            // notification it raises comes before any outside code can have subscribed.
            this.State = fwState;
        }
        #endregion CTORs

        /// <summary>
        /// Returns an empty string when there is no channel, giving the same result as the PortName
        /// property.
        /// </summary>
        public virtual string GetPortName()
        {
            string strPortName = string.Empty;
            if (null != _comm)
            {
                strPortName = _comm.PortName;
            }
            return strPortName;
        }

        #region Connection status/methods
        public virtual void Disconnect()
        {
            // Cleared even when not connected, because it runs before the connected check.
            _dtSummaryRead = DateTime.MinValue;
            if (_connected)
            {
                // Cleared first so that a repeated call stops at the check above.
                _connected = false;
                // Pending firmware files and module changes are discarded rather than written.
                // ClearChanges does not drop the bag's other changed values.
                if (HasChanges)
                {
                    ClearChanges();
                }

                try
                {
                    // Waits up to 1000 for the channel's transaction. If the transaction cannot be
                    // had, or there is no channel, flush and close are skipped, but the outer
                    // finally block still marks the chassis disconnected.
                    if (BeginTransaction())
                    {
                        try
                        {
                            _comm.Flush();
                            _comm.Close();
                        }
                        catch (Exception)
                        {
                            // Ignore Errors
                            Debug.WriteLine("Ignore Errors during disconnect()");
                        }
                        finally
                        {
                            // Releases the transaction only on the path where BeginTransaction
                            // succeeded.
                            EndTransaction();
                        }
                    }
                }
                catch (NullReferenceException)
                {
                    // Ignore
                }
                catch (Exception)
                {
                    // Ignore
                }
                finally
                {
                    Debug.WriteLine("ChassisBase - Disconnected()");
                    // Goes through the setter so ConnectionChanged fires with Disconnected, even
                    // though _connected is already false here.
                    Connected = false;
                    // Modules are dropped together with the connection.
                    _Modules.Clear();
                }
            }
        }
        public bool Connected
        {
            get { return _connected; }
            protected set
            {
                _connected = value;
                // Raises ConnectionChanged on every set, even when the value has not changed.
                OnConnectionChanged(new ConnectionChangedEventArgs(this, (_connected) ? ConnectionState.Connected : ConnectionState.Disconnected, null));
            }
        }
        #endregion Connection status/methods

        #region ClearChanges()
        /// <summary>
        /// Resets all the changed property values back to the defaults.
        /// </summary>
        public virtual void ClearChanges()
        {
            // Empties the queued firmware and module changes and drops the PropBag update flag.
            if (null != _firmwareList)
            {
                // Empties the list held in the bag, but the bag entry itself stays.
                _firmwareList.Clear();
            }
            if (PropBag.Contains(PROPKEY_HAS_FIRMWARE_UPDATE))
            {
                // Removing the flag makes HasFirmwareUpdateChanges return false.
                PropBag.RemoveProperty(PROPKEY_HAS_FIRMWARE_UPDATE);
            }

            // Each module clears its own changes. Chassis bag values other than the firmware
            // entries are left as they are.
            foreach (ModuleBase module in Modules)
            {
                module.ClearChanges();
            }
        }
        #endregion ClearChanges()

        #region ChassisBase members
        /// <summary>
        /// Same result as GetPortName: an empty string when there is no channel.
        /// </summary>
        public virtual string PortName
        {
            get
            {
                string strPortName = string.Empty;
                if (null != _comm)
                {
                    strPortName = _comm.PortName;
                }
                else
                {
                    return string.Empty;
                }
                return strPortName;
            }
        }

        public virtual System.Windows.Media.ImageSource ImageSource
        {
            get
            {
                // Converts the derived class's Image on every read, so each read produces a new
                // ImageSource.
                return ToImageSource(Image);
            }
        }

        /// <summary>
        /// Copies an image into a WPF image source; also used for the modules' and plug-ins' images.
        /// </summary>
        public static System.Windows.Media.ImageSource ToImageSource(Image image)
        {
            // Copies the image into a Bitmap so any Image type can yield a GDI handle; the copy is
            // disposed in the finally block.
            Bitmap bitmap = new Bitmap(image);
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                // Builds the WPF source from the HBITMAP with no palette, the full image rectangle
                // and default size options.
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // GetHbitmap leaves the handle to the caller, so without DeleteObject each
                // conversion would leave a GDI object behind.
                DeleteObject(hBitmap);
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// Message store text kept in the bag. It reads as empty until first set, and each set
        /// raises a HasChanges notification.
        /// </summary>
        protected string _messageStore
        {
            get
            {
                if (PropBag.Contains(PROPKEY_MESSAGESTORE))
                {
                    return (string)PropBag.GetCurrentValue(PROPKEY_MESSAGESTORE);
                }
                return string.Empty;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropString), PROPKEY_MESSAGESTORE, false, value);
                OnPropertyChanged("HasChanges");
            }
        }

        public List<ModuleBase> Modules
        {
            get { return _Modules; }
            // Replaces the list reference; Disconnect then clears whichever list is set at that
            // time.
            set { _Modules = value; }
        }

        /// <summary>
        /// This is the major firmware version number
        /// </summary>
        public virtual int FirmwareVersionMajor
        {
            get
            {
                if (PropBag.Contains(PROPKEY_FIRMWARE_VERSION))
                {
                    // Reads the Firmware object stored in the bag, giving 0 when no version has
                    // been stored; the minor version below works the same way.
                    return ((Firmware)(PropBag.GetProperty(PROPKEY_FIRMWARE_VERSION) as PropFirmware).CurrentValue).FirmwareVersionMajor;
                }
                return 0;
            }
        }
        /// <summary>
        /// This is the minor firmware version number
        /// </summary>
        public virtual int FirmwareVersionMinor
        {
            get
            {
                if (PropBag.Contains(PROPKEY_FIRMWARE_VERSION))
                {
                    return ((Firmware)(PropBag.GetProperty(PROPKEY_FIRMWARE_VERSION) as PropFirmware).CurrentValue).FirmwareVersionMinor;
                }
                return 0;
            }
        }

        /// <summary>
        /// This is the app version number
        /// </summary>
        public virtual string FirmwareVersion
        {
            get
            {
                if (!PropBag.Contains(PROPKEY_FIRMWARE_VERSION))
                {
                    return string.Empty;
                }
                string version = ((Firmware)(PropBag.GetProperty(PROPKEY_FIRMWARE_VERSION) as PropFirmware).CurrentValue).FirmwareVersion;
                int index = version.LastIndexOf('.');
                if (-1 != index)
                {
                    version = version.Substring(0, index);
                }
                return version;
            }
            protected set
            {
                // Wraps the string in a Firmware object, from which the major and minor properties
                // read their values.
                PropBag.CreatePropertyOrSetValue(typeof(PropFirmware), PROPKEY_FIRMWARE_VERSION, false, new Firmware(value));
                OnPropertyChanged("HasChanges");
            }
        }

        /// <summary>
        /// Create a hash code for this object.
        /// </summary>
        /// <returns>
        /// A hash code value.
        /// </returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Equals( object obj)
        /// Checks two chassis object to see they are the same based on type, com port and 
        /// serial number.
        /// </summary>
        /// <param name="obj">The object being compared with this.</param>
        /// <returns>Boolean value - True if equal</returns>
        public override bool Equals(object obj)
        {
            bool bIsEqual = false;
            // The types must match exactly, so a derived chassis never equals its base type or a
            // sibling type.
            if ((null != obj) && (obj.GetType() == this.GetType()))
            {
                bIsEqual = true;
                // Channels are compared only when both sides have one; if either is missing, this
                // step is skipped.
                if ((null != _comm) && (null != ((ChassisBase)obj)._comm))
                {
                    bIsEqual = bIsEqual && ((ChassisBase)obj)._comm.Equals(this._comm);
                }
                // For a CommTCP channel, only the type and the channel decide equality. Otherwise,
                // including when this chassis has no channel, the serial number and model must
                // also match.
                if (!(this._comm is CommTCP))
                {
                    bIsEqual = bIsEqual && ((ChassisBase)obj).SerialNumber == this.SerialNumber;
                    bIsEqual = bIsEqual && ((ChassisBase)obj).Model == this.Model;
                }
            }
            return bIsEqual;
        }
        #endregion ChassisBase members

        internal bool BeginTransaction()
        {
            // Passes a default timeout of 1000 to the channel.
            return BeginTransaction(1000);
        }

        public bool BeginTransaction(int timeout)
        {
            bool success = false;
            // Without a channel no transaction can start, so false is returned and callers skip
            // their exchange.
            if (null != _comm)
            {
                success = _comm.BeginTransaction(timeout);
            }
            return success;
        }

        public void EndTransaction()
        {
            // Does nothing when there is no channel. Pair each successful BeginTransaction with
            // one call, as Disconnect does in a finally block.
            if (null != _comm)
            {
                _comm.EndTransaction();
            }
        }

        public virtual void Dispose()
        {
            // Only writes a trace; it does not disconnect or close the channel.
            Trace.TraceInformation("ChassisBase - Disposed");
        }

        public abstract bool WriteChanges();
        public abstract bool WriteString(string strWrite);
        public abstract bool WriteString(string strWrite, bool waitForResponse);
        public abstract string ReadSerialNumber();
        public abstract string ReadModel();
        public abstract string ReadFirmwareVersion();
        public abstract string ReadString(string strMessage, string strDefaultValue);
        public abstract bool ReadString(string strMessage, string strDefaultValue, out int responseCode, out string responseData);
        public abstract string[] ReadStrings(string[] aCommands);
        public abstract bool VerifyResponse(string responseText, out int responseCode, out string responseData);
        /// <summary>
        /// Typed read, send and module EE helpers from here on throw NotImplementedException unless
        /// a derived chassis overrides them.
        /// </summary>
        public virtual float ReadSingle(string strWrite, float fDefault)
        {
            throw new NotImplementedException();
        }


        public virtual float ReadFloat(string strWrite, float fDefault)
        {
            throw new NotImplementedException();
        }

        public virtual double ReadDouble(string strWrite, double fDefault)
        {
            throw new NotImplementedException();
        }

        public virtual byte ReadByte(string strMessage, byte nDefaultValue)
        {
            throw new NotImplementedException();
        }
        public virtual short ReadInt16(string strMessage, short nDefaultValue)
        {
            throw new NotImplementedException();
        }
        public virtual int ReadInt32(string strMessage, int nDefaultValue)
        {
            throw new NotImplementedException();
        }
        public virtual bool Send(bool flush, byte slotNumber, string command, out string response)
        {
            throw new NotImplementedException();
        }
        public virtual bool Send(byte slotNumber, string command, out string response)
        {
            throw new NotImplementedException();
        }
        public virtual bool ReadModuleEE(byte slotNumber, ushort offset, out byte val)
        {
            throw new NotImplementedException();
        }
        public virtual bool ReadModuleEE(byte slotNumber, ushort offset, out ushort val)
        {
            throw new NotImplementedException();
        }
        public virtual bool ReadModuleEE(byte slotNumber, ushort offset, out short val)
        {
            throw new NotImplementedException();
        }
        public virtual bool ReadModuleEE(byte slotNumber, ushort offset, out int val)
        {
            throw new NotImplementedException();
        }
        public virtual bool ReadModuleEE(byte slotNumber, ushort offset, out float val)
        {
            throw new NotImplementedException();
        }
        public virtual bool ReadModuleEE(byte slotNumber, ushort offset, out double val)
        {
            throw new NotImplementedException();
        }
        public virtual bool ReadModuleEE(byte slotNumber, ushort offset, out string val, byte length)
        {
            throw new NotImplementedException();
        }
        public virtual bool WriteModuleEE(byte slotNumber, ushort offset, byte val)
        {
            throw new NotImplementedException();
        }
        public virtual bool WriteModuleEE(byte slotNumber, ushort offset, short val)
        {
            throw new NotImplementedException();
        }
        public virtual bool WriteModuleEE(byte slotNumber, ushort offset, float val)
        {
            throw new NotImplementedException();
        }
        public virtual bool WriteModuleEE(byte slotNumber, ushort offset, double val)
        {
            throw new NotImplementedException();
        }
        public virtual bool WriteModuleEE(byte slotNumber, ushort offset, string val, byte length)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Pending firmware files keyed by module number, stored in the bag. It is null until
        /// AddFirmware first creates it, and setting it raises a HasChanges notification.
        /// </summary>
        protected SortedList<int, FirmwareFileInfo> _firmwareList
        {
            get
            {
                if (PropBag.Contains(PROPKEY_FIRMWARE_LIST))
                {
                    return (SortedList<int, FirmwareFileInfo>)PropBag.GetCurrentValue(PROPKEY_FIRMWARE_LIST);
                }
                return null;
            }
            set
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropFirmwareSortedList), PROPKEY_FIRMWARE_LIST, false, value);
                OnPropertyChanged("HasChanges");
            }
        }
        public virtual bool AddFirmware(FirmwareFileInfo fwInfo)
        {
            bool success = true;
            if (null == _firmwareList)
            {
                // Creates the list on first use and stores it in the bag through the setter.
                _firmwareList = new SortedList<int, FirmwareFileInfo>(1);
            }
            // Remove followed by Add replaces any earlier file for the same module, since Add
            // throws on a duplicate key. Remove on a missing key just returns false.
            _firmwareList.Remove(fwInfo.ModuleNumber);
            _firmwareList.Add(fwInfo.ModuleNumber, fwInfo);
            // The flag is set and the LANMEREX event raised only for the first file queued; later
            // additions change the list without an event.
            if (!PropBag.Contains(PROPKEY_HAS_FIRMWARE_UPDATE))
            {
                PropBag.CreatePropertyOrSetValue(typeof(PropBool), PROPKEY_HAS_FIRMWARE_UPDATE, false, true);
                OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Firmware, fwInfo.FileName));
            }
            // Always returns true.
            return success;
        }
        public virtual bool RemoveFirmware(int moduleNumber)
        {
            bool success = false;
            if (null != _firmwareList)
            {
                if (_firmwareList.ContainsKey(moduleNumber))
                {
                    FirmwareFileInfo fwInfo = _firmwareList[moduleNumber];
                    success = _firmwareList.Remove(moduleNumber);
                    // The event fires and the flag is removed only when the last pending file
                    // goes. Handlers called here still see HasFirmwareUpdateChanges return true,
                    // because the flag is removed after the event.
                    if (0 == _firmwareList.Count)
                    {
                        OnPropertyChanged(new LANMEREX_PropChangedEventArgs(this, Prop.Firmware, fwInfo.FileName));
                        PropBag.RemoveProperty(PROPKEY_HAS_FIRMWARE_UPDATE);
                    }
                }
            }
            return success;
        }
        public virtual bool RemoveFirmware(FirmwareFileInfo fwInfo)
        {
            bool success = false;
            if(null != _firmwareList)
            {
                // Removes by module number only, so whatever file is queued for that module is
                // removed, not just this one. Unlike the int overload, it leaves the update flag
                // and the event alone.
                success = _firmwareList.Remove(fwInfo.ModuleNumber);
            }
            return success;
        }
        public virtual bool HasChassisFirmwareUpdateChanges()
        {
            bool hasChanges = false;
            if (null != _firmwareList)
            {
                // Module number 0 stands for the chassis itself here.
                hasChanges = _firmwareList.ContainsKey(0);
            }
            return hasChanges;
        }
        public virtual bool HasModuleFirmwareUpdateChanges(int moduleNumber)
        {
            bool hasChanges = false;
            if (null != _firmwareList)
            {
                hasChanges = _firmwareList.ContainsKey(moduleNumber);
            }
            return hasChanges;
        }

        /// <summary>
        /// Reads the flag, not the list. The flag is set by AddFirmware and removed by ClearChanges
        /// or by RemoveFirmware(int) when the list becomes empty.
        /// </summary>
        public virtual bool HasFirmwareUpdateChanges()
        {
            bool hasChanges = false;
            if (PropBag.Contains(PROPKEY_HAS_FIRMWARE_UPDATE))
            {
                hasChanges = (bool)PropBag.GetCurrentValue(PROPKEY_HAS_FIRMWARE_UPDATE);
            }
            return hasChanges;
        }

        public abstract Thread UpdateFirmware();

        #region Events
        // Create an event that is fired when a property value is changed.
        public event LANMEREX_PropertyChangedEventHandler LANMEREX_PropertyChanged;

        protected virtual void OnPropertyChanged(LANMEREX_PropChangedEventArgs e)
        {
            try
            {
                // Copies the delegate so an unsubscribe between the null check and the call cannot
                // leave it null.
                LANMEREX_PropertyChangedEventHandler handler = LANMEREX_PropertyChanged;
                if (handler != null)
                {
                    // Exceptions from handlers are caught and ignored, so a failing subscriber
                    // never stops the caller, though later subscribers in the chain are then
                    // skipped.
                    handler(e);
                }
            }
            catch (System.NullReferenceException)
            {
                // Ignore
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        public event ConnectionChangedEventHandler ConnectionChanged;
        protected virtual void OnConnectionChanged(ConnectionChangedEventArgs e)
        {
            try
            {
                ConnectionChangedEventHandler handler = ConnectionChanged;
                if (handler != null)
                {
                    handler(e);
                }
            }
            catch (System.NullReferenceException)
            {
                // Ignore
            }
            catch (Exception)
            {
                // Handler errors other than NullReferenceException halt a debug build at the
                // assertion and are swallowed otherwise.
                Debug.Assert(false);
            }
        }

        public virtual bool HasChanges
        {
            get
            {
                // True if the bag records a value changed since the last write, any module reports
                // changes, or the firmware flag is set. For firmware, the flag counts rather than
                // the list.
                return (PropBag.ChangedPropObjFromLastWritten.Any()
                    || Modules.Any(m => m.HasChanges)
                    || HasFirmwareUpdateChanges());
            }
        }

        public event FirmwareUpdateEventHandler FirmwareUpdateProgress;
        protected virtual void FireFirmwareUpdateProgress(FirmwareUpdateEventArgs e)
        {
            try
            {
                FirmwareUpdateEventHandler handler = FirmwareUpdateProgress;
                if (handler != null)
                {
                    handler(e);
                }
            }
            catch (System.NullReferenceException)
            {
                // Ignore
            }
            catch (Exception)
            {
                // Same handling as OnConnectionChanged: debug builds assert on handler errors.
                Debug.Assert(false);
            }
        }

        /// <summary>
        /// Implements the INotifyPropertyChanged interface
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// OnPropertyChanged
        /// Implements the INotifyPropertyChanged interface
        /// </summary>
        /// <param name="propname">Name of the property.</param>
        protected void OnPropertyChanged(string propname)
        {
            // Fires only when something is subscribed. Every call in this class passes
            // "HasChanges".
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propname));
            }
        }
        #endregion Events

        #region New Firmware methods
        internal virtual bool IsValidFirmware(string strFirmware)
        {
            // The base has no format check, so derived classes override it.
            throw new NotImplementedException();
        }

        internal virtual FirmwareFileInfo GetFirmwareInfo(string strFirmware)
        {
            FirmwareFileInfo info = null;
            Stream fileStream = null;
            try
            {
                // Any failure while opening, reading or parsing is caught below and yields null.
                // This includes the stream overload's NotImplementedException when it is not
                // overridden, and a null result from it, which makes the next line throw.
                fileStream = File.OpenRead(strFirmware);
                info = GetFirmwareInfo(fileStream);
                // Stamps the file's UTC last-write time and its path onto the info the stream
                // overload returned.
                info.Modified = File.GetLastWriteTimeUtc(strFirmware);
                info.FileName = strFirmware;
            }
            catch (Exception)
            {
                // Ignore and return null;
            }
            finally
            {
                // The stream is closed whether or not parsing succeeded.
                if (null != fileStream)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }
            return info;
        }

        internal virtual FirmwareFileInfo GetFirmwareInfo(Stream streamFirmware)
        {
            // Derived classes parse their own firmware layout; the base throws.
            throw new NotImplementedException();
        }

        #endregion New Firmware methods

    }
}
