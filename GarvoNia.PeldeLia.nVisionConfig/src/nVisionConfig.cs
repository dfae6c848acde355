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
        ChassisBase _chassis;
        UserControl _control;

        [System.Runtime.InteropServices.DllImport( "gdi32.dll" )]
        private static extern bool DeleteObject( System.IntPtr hObject );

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
        /// Only an nVision chassis is accepted.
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
        /// The control is created once and reused on every call. The settings argument is not used.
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
                using ( System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap( Resources.CC_GUI_configure ) )
                {
                    System.IntPtr hBitmap = bitmap.GetHbitmap();
                    try
                    {
                        return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap( hBitmap, System.IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions() );
                    }
                    finally
                    {
                        DeleteObject( hBitmap );
                    }
                }
            } // get
        }

        #endregion

    } // nVisionConfig
} // GarvoNia.PeldeLia.nVisionConfig.Config
