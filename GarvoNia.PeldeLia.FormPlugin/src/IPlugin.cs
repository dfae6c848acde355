using GarvoNia.Chassis;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Controls;
using System.Configuration;

namespace GarvoNia.PeldeLia.FormPlugin
{
    /// <summary>
    /// Add-in contract for Windows Forms hosts; CreateUI returns a
    /// System.Windows.Forms.UserControl.
    /// </summary>
    public interface IPluginWinForm
    {
        /// <summary>
        /// チャッシス
        /// </summary>
        ChassisBase Chassis { get; set; }
        /// <summary>
        /// プラグインの名前
        /// </summary>
        string Name { get; }
        /// <summary>
        /// プラグインのイメージ
        /// </summary>
        System.Drawing.Image Image { get; }
        /// <summary>
        /// プラグインの概要
        /// </summary>
        string Description { get; }
        /// <summary>        
        /// プラグインのUIを作成する
        /// </summary>
        System.Windows.Forms.UserControl CreateUI();
        /// <summary>
        /// Whether this add-in suits the given chassis, so a host can check before creating its
        /// screen.
        /// </summary>
        bool IsCompatible(ChassisBase chassis);
    }

    /// <summary>
    /// Add-in contract for WPF hosts; the picture is an ImageSource and CreateUI receives the
    /// application settings.
    /// </summary>
    public interface IPluginWPF
    {
        /// <summary>
        /// チャッシス
        /// </summary>
        ChassisBase Chassis { get; set; }
        /// <summary>
        /// プラグインの名前
        /// </summary>
        string Name { get; }
        /// <summary>
        /// プラグインのイメージ
        /// </summary>
        ImageSource ImageSource { get; }
        /// <summary>
        /// プラグインの概要
        /// </summary>
        string Description { get; }
        /// <summary>        
        /// プラグインのUIを作成する
        /// </summary>
        System.Windows.Controls.UserControl CreateUI(ApplicationSettingsBase settings);
        /// <summary>
        /// Whether this add-in suits the given chassis, checked the same way as for the Windows
        /// Forms contract.
        /// </summary>
        bool IsCompatible(ChassisBase chassis);
    }
}
