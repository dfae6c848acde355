using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using Xunit;

namespace PeldeLia.Tests.Device
{
    /// <summary>
    /// A chassis or module keeps its settings in a PropBag: the value first read from the device,
    /// the value last written to it and the value now edited. Only settings changed since the last
    /// write are sent.
    /// </summary>
    public class PropBagTests
    {
        [Fact]
        public void EditedValue_IsPendingUntilMarkedWritten()
        {
            PropBag bag = new PropBag("chassis");
            bag.CreatePropertyOrSetValue(typeof(PropUInt32), "PROPKEY_ADMIN_PASSWORD", false, 1234u);
            Assert.Empty(bag.ChangedPropObjFromLastWritten);
            // A binding listens through INotifyPropertyChanged.
            string notified = null;
            ((System.ComponentModel.INotifyPropertyChanged)bag.GetProperty("PROPKEY_ADMIN_PASSWORD")).PropertyChanged += (s, e) => notified = e.PropertyName;

            bag.SetCurrentValue("PROPKEY_ADMIN_PASSWORD", 4321u);
            Assert.Equal("PROPKEY_ADMIN_PASSWORD", notified);
            // The bag itself raises its notification to listeners on the interface too.
            string bagNotified = null;
            ((System.ComponentModel.INotifyPropertyChanged)bag).PropertyChanged += (s, e) => bagNotified = e.PropertyName;
            bag.OnPropertyChanged("HasChanges");
            Assert.Equal("HasChanges", bagNotified);
            Assert.Single(bag.ChangedPropObjFromLastWritten);
            Assert.True(bag.IsChanged);
            Assert.Equal(1234u, bag.GetLastWrittenValue("PROPKEY_ADMIN_PASSWORD"));

            bag.SetLastWrittenToCurrent("PROPKEY_ADMIN_PASSWORD");
            Assert.Empty(bag.ChangedPropObjFromLastWritten);
            Assert.Equal(4321u, bag.GetLastWrittenValue("PROPKEY_ADMIN_PASSWORD"));
            Assert.Equal(1234u, bag.GetInitialValue("PROPKEY_ADMIN_PASSWORD"));
            Assert.True(bag.IsChanged);

            bag.SetCurrentValue("PROPKEY_ADMIN_PASSWORD", 1234u);
            Assert.Single(bag.ChangedPropObjFromLastWritten);
            Assert.False(bag.IsChanged);
        }

        [Fact]
        public void ArrayValues_AreComparedByContent()
        {
            PropBag bag = new PropBag("chassis");
            bag.CreatePropertyOrSetValue(typeof(PropStringArray), "PROPKEY_SCREENORDER", false, new[] { "01", "0A" });

            bag.SetCurrentValue("PROPKEY_SCREENORDER", new[] { "01", "0A" });
            Assert.Empty(bag.ChangedPropObjFromLastWritten);

            bag.SetCurrentValue("PROPKEY_SCREENORDER", new[] { "0A", "01" });
            Assert.Single(bag.ChangedPropObjFromLastWritten);
        }

        [Fact]
        public void WrongTypeOrReadOnlyValue_IsRefusedAndTheValueKept()
        {
            PropBag bag = new PropBag("module");
            bag.CreatePropertyOrSetValue(typeof(PropUInt32), "PROPKEY_SERIAL", false, 7u);
            Assert.Throws<PropValidatorException>(() => bag.SetCurrentValue("PROPKEY_SERIAL", 8));
            Assert.Equal(7u, bag.GetCurrentValue("PROPKEY_SERIAL"));

            bag.AddProperty(new PropString("PROPKEY_MODEL", true));
            bag.SetCurrentValue("PROPKEY_MODEL", "PM");
            Assert.Throws<PropException>(() => bag.SetCurrentValue("PROPKEY_MODEL", "RTD"));
            Assert.Equal("PM", bag.GetCurrentValue("PROPKEY_MODEL"));
            Assert.Throws<PropException>(() => bag.AddProperty(new PropString("PROPKEY_MODEL", false)));
        }
    }
}
