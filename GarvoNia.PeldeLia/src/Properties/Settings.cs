namespace GarvoNia.PeldeLia.Properties
{
    /// <summary>
    /// PeldeLia's user settings, kept per user in user.config. The plug-ins receive this object
    /// through IPluginWPF.CreateUI and read and write its values by name.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Every caller shares this one instance. Synchronized wraps it so that property reads and
        /// writes from several threads are locked.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CallUpgrade
        {
            get
            {
                // Each indexer key must equal its property name, because the settings base looks
                // values up by that name and throws for an unknown key. Renaming a property also
                // renames its user.config entry, so values saved under the old name are no longer
                // read. The unboxing cast requires the stored value to be a bool.
                return ((bool)(this["CallUpgrade"]));
            }
            set
            {
                this["CallUpgrade"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AutoCheckForUpdates
        {
            get
            {
                return ((bool)(this["AutoCheckForUpdates"]));
            }
            set
            {
                this["AutoCheckForUpdates"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AskToDownloadUpdates
        {
            get
            {
                return ((bool)(this["AskToDownloadUpdates"]));
            }
            set
            {
                this["AskToDownloadUpdates"] = value;
            }
        }

        /// <summary>
        /// Unlike the other update flags, this one defaults to false.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AllowAllFirmwareUpdates
        {
            get
            {
                return ((bool)(this["AllowAllFirmwareUpdates"]));
            }
            set
            {
                this["AllowAllFirmwareUpdates"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::System.Collections.Specialized.StringCollection UpdatesDeclined
        {
            get
            {
                // This property has no DefaultSettingValue, so it returns null until a collection
                // is assigned. Callers must handle null before adding to it.
                return ((global::System.Collections.Specialized.StringCollection)(this["UpdatesDeclined"]));
            }
            set
            {
                this["UpdatesDeclined"] = value;
            }
        }

        /// <summary>
        /// When nothing is saved, this defaults to (-1,-1). Point's type converter parses that
        /// string.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("-1,-1")]
        public global::System.Windows.Point Location
        {
            get
            {
                return ((global::System.Windows.Point)(this["Location"]));
            }
            set
            {
                this["Location"] = value;
            }
        }

        /// <summary>
        /// Defaults to a zero width and height until a size is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0,0")]
        public global::System.Windows.Size Size
        {
            get
            {
                return ((global::System.Windows.Size)(this["Size"]));
            }
            set
            {
                this["Size"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string nVisionExcelTemplate
        {
            get
            {
                return ((string)(this["nVisionExcelTemplate"]));
            }
            set
            {
                this["nVisionExcelTemplate"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string nVisionExportFolder
        {
            get
            {
                return ((string)(this["nVisionExportFolder"]));
            }
            set
            {
                this["nVisionExportFolder"] = value;
            }
        }

        /// <summary>
        /// Defaults to 460800. Nothing here limits the range of the stored int.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("460800")]
        public int nVisionMaxBaud
        {
            get
            {
                return ((int)(this["nVisionMaxBaud"]));
            }
            set
            {
                this["nVisionMaxBaud"] = value;
            }
        }

        /// <summary>
        /// Stored as a plain int with default 0. Nothing here limits which values are accepted.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int DataTimeFormat
        {
            get
            {
                return ((int)(this["DataTimeFormat"]));
            }
            set
            {
                this["DataTimeFormat"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AutoGraphNewRun
        {
            get
            {
                return ((bool)(this["AutoGraphNewRun"]));
            }
            set
            {
                this["AutoGraphNewRun"] = value;
            }
        }

        /// <summary>
        /// Empty by default, like the other PDF text settings below.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PDFKey
        {
            get
            {
                return ((string)(this["PDFKey"]));
            }
            set
            {
                this["PDFKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PDFReason
        {
            get
            {
                return ((string)(this["PDFReason"]));
            }
            set
            {
                this["PDFReason"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PDFContact
        {
            get
            {
                return ((string)(this["PDFContact"]));
            }
            set
            {
                this["PDFContact"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PDFLocation
        {
            get
            {
                return ((string)(this["PDFLocation"]));
            }
            set
            {
                this["PDFLocation"] = value;
            }
        }

        /// <summary>
        /// Off by default. The time-server URL and user below default to empty strings.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PDFTimeServerEnabled
        {
            get
            {
                return ((bool)(this["PDFTimeServerEnabled"]));
            }
            set
            {
                this["PDFTimeServerEnabled"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PDFTimeServerURL
        {
            get
            {
                return ((string)(this["PDFTimeServerURL"]));
            }
            set
            {
                this["PDFTimeServerURL"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PDFTimeServerUser
        {
            get
            {
                return ((string)(this["PDFTimeServerUser"]));
            }
            set
            {
                this["PDFTimeServerUser"] = value;
            }
        }

    }
}
