/*
 * Named, nestable collection of settings entries whose Props list mixes PropObject values and
 * child PropBag instances, with names unique within one bag. Entries are found by name through
 * GetProperty, which throws PropException for an unknown name. The typed accessors then also
 * require the entry to be a PropObject. Change state is computed on demand from the children, so a
 * bag reports a change when any descendant has one. Add, remove and replace lock Props, while
 * lookups read it without the lock.
 */
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace GarvoNia.Chassis.Common.Settings
{
    [Serializable]
    public class PropBag : PropBase, System.ComponentModel.INotifyPropertyChanged
    {
        #region Definitions
        #endregion

        #region Private Fields
        /// <summary>
        /// Shared by every bag; it is filled only by the first SetupTypes call, and later calls
        /// return this same list instance.
        /// </summary>
        private static List<Type> _types = new List<Type>();
        #endregion

        #region Public Fields
        // Major Property Bag object
        public List<PropBase> Props = new List<PropBase>();
        #endregion

        #region Public Properties
        /// <summary>
        /// Recursive, since a nested PropBag answers with its own Any over its children; an empty
        /// bag reports false.
        /// </summary>
        public override bool IsChanged { get { return Props.Any(p => p.IsChanged); } }
        /// <summary>
        /// Always true, so GetAllInitialized and PropBagConverter.ParseBag include nested bags even
        /// when they are empty.
        /// </summary>
        public override bool IsInitialized { get { return true; } }
        public override string Name { get; set; }
        #endregion

        private PropBag() { }
        public PropBag(string name)
        {
            this.Name = name;
        }

        #region XML Serialization Helper Methods
        /// <summary>
        /// This method is used toIdentify all Settings types;
        /// This information is used for XML serialization
        /// </summary>
        public static List<Type> SetupTypes()
        {
            if (!_types.Any())
            {
                // Takes every type declared in the PropPrimatives namespace of the assembly
                // holding this class, Firmware included although it is not a PropObject, then adds
                // PropBag and PropObject from the parent namespace.
                _types.AddRange(GetTypesInNamespace(Assembly.GetExecutingAssembly(), "GarvoNia.Chassis.Common.Settings.PropPrimatives"));
                _types.AddRange(new Type[] { typeof(PropBag), typeof(PropObject) });
            }
            return _types;
        }

        private static Type[] GetTypesInNamespace(Assembly assembly, string nameSpace)
        {
            // Ordinal equality on Namespace matches exactly, so types in namespaces nested below
            // it are left out.
            return assembly.GetTypes().Where(t => String.Equals(t.Namespace, nameSpace, StringComparison.Ordinal)).ToArray();
        }
        #endregion

        #region Add/Remove Property
        public void AddProperty(PropBase p)
        {
            lock (Props)
            {
                // ensure the new object is a unique name
                if (!Props.Any(i => i.Name == p.Name))
                {
                    // RemoveProperty and ReplaceProperty unsubscribe this handler before dropping
                    // an entry, so a removed entry keeps no reference back to this bag.
                    p.PropertyChanged += p_PropertyChanged;
                    Props.Add(p);
                }
                else
                {
                    throw new PropException(String.Format("Cannot add IProp with Name={0} when IProp with identical name exists in PropBag with Name={1}", p.Name, this.Name));
                }
            }
        }
        /// <summary>
        /// These four accessors throw PropException for an unknown name or for a nested PropBag,
        /// and the getters also throw if the value was never set.
        /// </summary>
        public object GetCurrentValue(string propObjectName)
        {
            PropBase p = GetProperty(propObjectName);
            if (!(p is PropObject)) { throw new PropException(typeof(PropObject), p.GetType()); }
            return (p as PropObject).CurrentValue;
        }
        public object GetInitialValue(string propObjectName)
        {
            PropBase p = GetProperty(propObjectName);
            if (!(p is PropObject)) { throw new PropException(typeof(PropObject), p.GetType()); }
            return (p as PropObject).InitialValue;
        }
        public object GetLastWrittenValue(string propObjectName)
        {
            PropBase p = GetProperty(propObjectName);
            if (!(p is PropObject)) { throw new PropException(typeof(PropObject), p.GetType()); }
            return (p as PropObject).LastWrittenValue;
        }
        public void SetCurrentValue(string propObjectName, object value)
        {
            PropBase p = GetProperty(propObjectName);
            if (!(p is PropObject)) { throw new PropException(typeof(PropObject), p.GetType()); }
            (p as PropObject).CurrentValue = value;
        }
        public void RemoveProperty(string name)
        {
            lock (Props)
            {
                // An unknown name is ignored rather than reported.
                if (Props.Any(i => i.Name == name))
                {
                    PropBase p = Props.First(i => i.Name == name);
                    p.PropertyChanged -= p_PropertyChanged;
                    Props.Remove(p);
                }
            }
        }
        public void ReplaceProperty(PropBase p)
        {
            lock (Props)
            {
                if (Contains(p.Name))
                {
                    PropBase q = Props.First(i => i.Name == p.Name);
                    q.PropertyChanged -= p_PropertyChanged;
                    Props.Remove(q);
                    // The replacement is appended, so it moves to the end of Props and of any
                    // output that walks the list in order; an unknown name leaves the bag
                    // unchanged.
                    Props.Add(p);
                    p.PropertyChanged += p_PropertyChanged;
                }
            }
        }
        public void AddOrReplaceProperty(PropBase p)
        {
            // Only the name decides the branch; a replacement need not have the same type as the
            // entry it replaces.
            if (Contains(p.Name)) { ReplaceProperty(p); }
            else { AddProperty(p); }
        }
        /// <summary>
        /// Example: on a bag without Count, passing typeof(PropInt), Count and 5 creates a PropInt,
        /// names it, adds it and sets 5 as initial, current and last-written value; a second call
        /// with 7 finds it, confirms the type and sets current to 7, so IsChanged turns true.
        /// </summary>
        public void CreatePropertyOrSetValue(Type propObjType, string name, bool isReadOnly, object value)
        {
            object propobj;
            if (Contains(name))
            {
                propobj = GetProperty(name);
                // An existing entry must be an instance of the requested type or of a subclass;
                // otherwise nothing is set.
                if (!propObjType.IsInstanceOfType(propobj))
                {
                    throw new PropException(propObjType, propobj.GetType());
                }
            }
            else
            {
                // A new entry's type must be PropObject or derive from it, so a PropBag type is
                // refused here.
                if (!propObjType.IsSubclassOf(typeof(PropObject)) && propObjType != typeof(PropObject))
                {
                    throw new PropException(typeof(PropObject), propObjType, name);
                }
                // Needs a public parameterless constructor; any failure is rethrown as
                // PropException carrying the original message.
                try { propobj = Activator.CreateInstance(propObjType); }
                catch (Exception ex)
                {
                    throw new PropException(String.Format("type={0} requires a public default constructor | name={1} | ex: {2}", propObjType, name, ex.Message));
                }
                (propobj as PropObject).Name = name;
                this.AddProperty(propobj as PropObject);
            }
            (propobj as PropObject).CurrentValue = value;
        }
        #endregion

        #region Get Propetry
        public bool Contains(string name)
        {
            // String == is ordinal and case-sensitive, so Gain and gain count as different names.
            return Props.Any(i => i.Name == name);
        }
        public PropBase GetProperty(string name)
        {
            // Returns the first match, which is the only one as long as entries arrive through
            // AddProperty.
            if (Contains(name))
            {
                return Props.First(i => i.Name == name);
            }
            else
            {
                throw new PropException(String.Format("IProp with name={0} does not exist in PropBag with name={1}", name, this.Name));
            }
        }
        #endregion

        #region PropObject Specific Properties
        public void SetLastWrittenToCurrent(string name)
        {
            // A missing name returns silently, but a nested bag throws, and a PropObject never set
            // throws from its CurrentValue getter.
            if (!Contains(name)) { return; }
            PropBase p = GetProperty(name);
            if (!(p is PropObject)) { throw new PropException(typeof(PropObject), p.GetType()); }
            (p as PropObject).SetLastWrittenToCurrent();
        }
        #endregion

        #region PropBag Specific Properties
        /// <summary>
        /// Each of these builds a new list on every read; Changed includes nested bags with any
        /// changed descendant, while ChangedPropObjFromLastWritten looks only at direct PropObject
        /// entries.
        /// </summary>
        [XmlIgnore]
        public List<PropBase> Changed { get { return Props.Where(p => p.IsChanged).ToList(); } }
        [XmlIgnore]
        public List<PropBase> ChangedPropObjFromLastWritten { get { return Props.Where(p => p is PropObject && (p as PropObject).IsChangedFromLastWritten).ToList(); } }
        [XmlIgnore]
        public List<PropBase> GetAllInitialized { get { return Props.Where(p => p.IsInitialized).ToList(); } }
        #endregion

        #region Events
        void p_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }
        /// <summary>
        /// This declaration hides the PropertyChanged event inherited from PropBase; the class
        /// re-implements INotifyPropertyChanged so listeners through the interface get this one.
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
