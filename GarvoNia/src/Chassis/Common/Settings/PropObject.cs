/*
 * Holds one setting value and keeps three snapshots of it: the first value set, the current value,
 * and the value last marked as written. The CurrentValue setter drives all of it by validating,
 * filling the initial and last-written snapshots on the first set, enforcing read-only and then
 * raising PropertyChanged. Until that first set, the getters throw PropException. Subclasses
 * narrow Validator to one type and override the change checks with typed comparisons, because the
 * base checks compare boxed objects by reference.
 */
using System;
using System.Xml.Serialization;

namespace GarvoNia.Chassis.Common.Settings
{
    public class PropObject : PropBase, System.ComponentModel.INotifyPropertyChanged
    {
        #region Definitions
        public const string IsReadOnlyErrorMsg = "Cannot set CurrentValue when Read";
        #endregion

        #region Protected Fields
        /// <summary>
        /// Serves as the initialized flag: IsInitialized is true once it holds a non-null value,
        /// and the setter stores the caller's object without copying it.
        /// </summary>
        protected object _initialValue;
        protected object _currentValue;
        protected object _lastWrittenValue;
        #endregion

        #region Public Properties
        // Object Name
        public override string Name { get; set; }
        // True once CurrentValue has been set
        public override bool IsInitialized { get { return _initialValue != null; } }
        // Object's initial value
        public virtual object InitialValue
        {
            get
            {
                if (!IsInitialized) { throw new PropException("CurrentValue must be set at least once before getting InitialValue"); }
                return _initialValue;
            }
        }
        // Object's current value
        public virtual object CurrentValue
        {
            get
            {
                if (!IsInitialized) { throw new PropException(String.Format("CurrentValue must be set at least once before getting CurrentValue")); }
                return _currentValue;
            }
            set
            {
                // Runs before any assignment, so a rejected value leaves all three snapshots
                // untouched.
                Validator(value);
                // Initialize On First Set
                if (!IsInitialized) { _initialValue = value; _lastWrittenValue = value; }
                // Prevent Setting When ReadOnly
                if ((_currentValue == null) || !IsReadOnly)
                {
                    // A read-only property still takes its first value because _currentValue is
                    // null then; a read-only PropInt set to 5 keeps 5, and a later set to 6 throws
                    // below.
                    _currentValue = value;
                }
                else
                {
                    throw new PropException("Cannot set CurrentValue when IsReadOnly set to true");
                }
                // Notify Listeners of Value Change
                OnPropertyChanged(Name);
            }
        }
        //Object's last written value
        public object LastWrittenValue
        {
            get
            {
                if (!IsInitialized) { throw new PropException(String.Format("CurrentValue must be set at least once before getting CurrentValue")); }
                return _lastWrittenValue;
            }
        }
        // Compare changed value
        public override bool IsChanged { get { if (!IsInitialized) { return false; } return (InitialValue == CurrentValue) ? false : true; } }
        public virtual bool IsChangedFromLastWritten { get { if (!IsInitialized) { return false; } return (LastWrittenValue == CurrentValue) ? false : true; } }
        [XmlIgnore]
        public bool IsReadOnly
        {
            get;
            protected set;
        }
        #endregion

        #region Construction
        protected PropObject() { }
        /// <summary>
        /// Child constructor
        /// </summary>
        protected PropObject(string name, bool readOnly)
        {
            Name = name;
            IsReadOnly = readOnly;
        }
        #endregion

        /// <summary>
        /// Afterwards IsChangedFromLastWritten is false until the next set; it throws PropException
        /// if no value was ever set, because it reads the CurrentValue getter.
        /// </summary>
        public void SetLastWrittenToCurrent()
        {
            _lastWrittenValue = this.CurrentValue;
        }

        #region Methods
        /// <summary>
        /// Accepts anything before the first set; after it, the runtime type must equal the initial
        /// value's exact type. Subclasses replace this with a fixed type test.
        /// </summary>
        protected virtual void Validator(object value)
        {
            if (IsInitialized && !(value.GetType() == InitialValue.GetType())) { throw new PropValidatorException(InitialValue.GetType(), InitialValue.GetType(), this.Name); }
        }
        #endregion

        #region Events
        /// <summary>
        /// Hides PropBase's event of the same name; OnPropertyChanged raises this one, not the
        /// inherited one.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Used to manually fire PropertyChanged event.  Used with Binding must have Mode="OneWay"
        /// </summary>
        /// <param name="fieldName"> Name of the field who's value has changed.  Linked to datagrid.</param>
        public void OnPropertyChanged(string fieldName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(fieldName));
            }
        }
        #endregion
    }
}
