/*
 * Plugin entry point for nVision chassis configuration. It reports its name and description from
 * resources, accepts only ChassisnVision chassis, and hands out the ConfigControl screen and a
 * toolbar image.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using GarvoNia.Chassis;
using GarvoNia.PeldeLia.FormPlugin;
using GarvoNia.PeldeLia.nVisionConfig.Config;
using GarvoNia.PeldeLia.nVisionConfig.Properties;
using System.Configuration;

namespace GarvoNia.PeldeLia.nVisionConfig.Config
{
    public class nVisionConfig : IPluginWPF
    {
        /// <summary>
        /// Stored and returned through the Chassis property; this class does not pass it to the
        /// control.
        /// </summary>
        ChassisBase _chassis;
        UserControl _control;

        #region IPluginWPF Members

        public ChassisBase Chassis
        {
            get
            {
                return _chassis;
            }
            set
            {
                _chassis = value;
            }
        }

        #endregion
        #region ICrystalPluginInfo Members

        public string Name
        {
            get
            {
                return Resources.ConfigPluginName;
            }
        }

        public string Description
        {
            get
            {
                return Resources.ConfigPluginDescription;
            }
        }

        /// <summary>
        /// Any other chassis type gives false, and so does null, because the is test fails on null.
        /// </summary>
        public bool IsCompatible( ChassisBase chassis )
        {
            bool bResult = false;
            if ( chassis is ChassisnVision )
                bResult = true;
            return bResult;
        }

        #endregion
        #region ICrystalPluginUIControl Members

        /// <summary>
        /// The control is created on the first call, and the same instance is returned on every
        /// later call. The settings argument is not used, and calling Init on the control is left
        /// to the caller.
        /// </summary>
        public UserControl CreateUI(ApplicationSettingsBase settings)
        {
            if ( null == _control )
                _control = new ConfigControl();
            return _control;
        }

        public ImageSource ImageSource
        {
            get
            {
                // A new bitmap is built from the resource on every read of this property. The
                // HBITMAP from GetHbitmap is released once the image source has copied it.
                return ChassisBase.ToImageSource( Resources.CC_GUI_configure );
            } // get
        }

        #endregion

    } // nVisionConfig
} // GarvoNia.PeldeLia.nVisionConfig.Config
