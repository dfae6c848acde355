using System.ComponentModel;

namespace GarvoNia.Chassis.Common.Settings
{

    /// <summary>
    /// Base class for both PropBag and Prop Objects
    /// </summary>
    public abstract class PropBase : INotifyPropertyChanged
    {
        #region Public Properties
        /// <summary>
        /// Abstract members shared by bags and leaf properties, so both can be held together in one
        /// Props list.
        /// </summary>
        public abstract bool IsChanged { get; }
        public abstract bool IsInitialized { get; }
        public abstract string Name { get; set; }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
