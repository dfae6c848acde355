using System.Configuration;

namespace PeldeLia.Tests.Viewer
{
    /// <summary>
    /// The host settings nVisionDataViewer reads by name (PropertyValues[...]), as PeldeLia's Settings holds them.
    /// </summary>
    public class ViewerSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Each property name must stay equal to the name the viewer looks up in PropertyValues.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string nVisionExportFolder { get => (string)this[nameof(nVisionExportFolder)]; set => this[nameof(nVisionExportFolder)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string nVisionExcelTemplate { get => (string)this[nameof(nVisionExcelTemplate)]; set => this[nameof(nVisionExcelTemplate)] = value; }

        /// <summary>
        /// The default is converted by name into the enum, so it must stay a member name of
        /// DataFormat.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("secondsElapsed")]
        public GarvoNia.Common.Util.DataTimeFormat.DataFormat DataTimeFormat { get => (GarvoNia.Common.Util.DataTimeFormat.DataFormat)this[nameof(DataTimeFormat)]; set => this[nameof(DataTimeFormat)] = value; }

        /// <summary>
        /// Bool defaults are the strings "True" and "False", converted when the setting is first
        /// read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoGraphNewRun { get => (bool)this[nameof(AutoGraphNewRun)]; set => this[nameof(AutoGraphNewRun)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PDFKey { get => (string)this[nameof(PDFKey)]; set => this[nameof(PDFKey)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PDFReason { get => (string)this[nameof(PDFReason)]; set => this[nameof(PDFReason)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PDFLocation { get => (string)this[nameof(PDFLocation)]; set => this[nameof(PDFLocation)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PDFContact { get => (string)this[nameof(PDFContact)]; set => this[nameof(PDFContact)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PDFTimeServerEnabled { get => (bool)this[nameof(PDFTimeServerEnabled)]; set => this[nameof(PDFTimeServerEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PDFTimeServerURL { get => (string)this[nameof(PDFTimeServerURL)]; set => this[nameof(PDFTimeServerURL)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PDFTimeServerUser { get => (string)this[nameof(PDFTimeServerUser)]; set => this[nameof(PDFTimeServerUser)] = value; }
    }
}
