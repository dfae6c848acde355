/*
 * Declares the four calls that both plugin UI bases, the Windows Forms form and the WPF control,
 * implement.
 */
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Chassis;
using System.Windows.Controls;

namespace GarvoNia.PeldeLia.FormPlugin
{
    public interface ICrystalPluginUI
    {
        bool Init(ChassisBase chassis, FirmwareManager firmwareManager);
        void Deinit();
        void AvailableFirmwareChanged();
        void ApplicationSettingsChanged();
    }
}
