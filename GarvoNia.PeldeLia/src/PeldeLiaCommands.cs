/*
 * Defines the application's routed UI commands as static objects, each created once in the static
 * constructor and exposed through a read-only static property. Each command carries display text,
 * a name and PeldeLiaCommands as its owner type. Routed commands are matched by object identity,
 * so a handler fires only for the exact command it is bound to. For example, CheckForUpdatesWindow
 * has Executed and CanExecute handlers named for DownloadUpdates and IgnoreUpdates, and it
 * executes DownloadUpdates itself when no prompt is wanted.
 */
using System.Windows.Input;

using GarvoNia.PeldeLia.Properties;
using GarvoNia.PeldeLia.Updates;

namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// Routed commands for PeldeLia
    /// </summary>
    class PeldeLiaCommands
    {
        /// <summary>
        /// The runtime runs this once, before the first access to any static member, so every
        /// public property here returns the command built below rather than null.
        /// </summary>
        static PeldeLiaCommands()
        {
            // The arguments are display text (mostly taken from localized resources), a command
            // name, and the owner type used to register the command.
            _settings = new RoutedUICommand(Resources.CmdSettings, "Settings", typeof(PeldeLiaCommands));
            _firmwareUpdate = new RoutedUICommand(Resources.CmdFirmwareUpdate, "FirmwareUpdate",
                typeof(PeldeLiaCommands));
            _checkForUpdates = new RoutedUICommand(Resources.CmdCheckForUpdates, "CheckForUpdates",
                typeof(PeldeLiaCommands));
            _updateGauge = new RoutedUICommand(Resources.CmdUpdateGauge, "UpdateGauge", typeof(PeldeLiaCommands));
            _backToPeldeLia = new RoutedUICommand(Resources.CmdBack, "BackToPeldeLia",
                typeof(PeldeLiaCommands));
            _findGauges = new RoutedUICommand(Resources.CmdFindGauges, "FindGauges", typeof(PeldeLiaCommands));
            // ConnectChassis and GenUnlockCode take literal display text instead of a resource
            // string.
            _connectChassis = new RoutedUICommand("ConnectChassis", "ConnectChassis", typeof(PeldeLiaCommands));
            _disconnectChassis = new RoutedUICommand(Resources.CmdDisconnect, "DisconnectChassis",
                typeof(PeldeLiaCommands));
            _downloadUpdates = new RoutedUICommand(Resources.CmdDownloadUpdates, "DownloadUpdates",
                typeof(PeldeLiaCommands));
            _ignoreUpdates = new RoutedUICommand(Resources.CmdIgnoreUpdates, "IgnoreUpates",
                typeof(PeldeLiaCommands));
            _aboutBox = new RoutedUICommand(Resources.CmdAbout, "AboutBox",
                typeof(PeldeLiaCommands));
            _generateUnlockCode = new RoutedUICommand("Generate Unlock Code...", "GenUnlockCode", typeof(PeldeLiaCommands));
            _selectGauge = new RoutedUICommand(Resources.CmdSelectGauge, "SelectGauge", typeof(PeldeLiaCommands));
            // ExecuteUpdate uses the same display text as UpdateGauge, but it is a separate
            // command object, so handlers bound to one never run for the other.
            _executeUpdate = new RoutedUICommand(Resources.CmdUpdateGauge, "ExecuteGauge", typeof(PeldeLiaCommands));
        }

        #region Settings Command
        private static RoutedUICommand _settings;
        public static RoutedUICommand Settings
        {
            get { return _settings; }
        }
        #endregion

        #region FirmwareUpdate Command
        private static RoutedUICommand _firmwareUpdate;
        public static RoutedUICommand FirmwareUpdate
        {
            get { return _firmwareUpdate; }
        }
        #endregion

        #region CheckForUpdate Command
        private static RoutedUICommand _checkForUpdates;
        /// <summary>
        /// Handlers decide what a check for updates does; this class only supplies the command
        /// object.
        /// </summary>
        public static RoutedUICommand CheckForUpdates
        {
            get { return _checkForUpdates; }
        }
        #endregion

        #region UpdateGauge Command
        private static RoutedUICommand _updateGauge;
        public static RoutedUICommand UpdateGauge
        {
            get { return _updateGauge; }
        }
        #endregion

        #region BackToPeldeLia Command
        private static RoutedUICommand _backToPeldeLia;
        public static RoutedUICommand BackToPeldeLia
        {
            get { return _backToPeldeLia; }
        }
        #endregion

        #region FindGauges Command
        private static RoutedUICommand _findGauges;
        public static RoutedUICommand FindGauges
        {
            get { return _findGauges; }
        }
        #endregion

        #region ConnectChassis Command
        private static RoutedUICommand _connectChassis;
        public static RoutedUICommand ConnectChassis
        {
            get { return _connectChassis; }
        }
        #endregion

        #region DisconnectChassis Command
        private static RoutedUICommand _disconnectChassis;
        public static RoutedUICommand DisconnectChassis
        {
            get { return _disconnectChassis; }
        }
        #endregion

        #region DownloadUpdates Command
        private static RoutedUICommand _downloadUpdates;
        /// <summary>
        /// CheckForUpdatesWindow executes this command directly, with itself as target, when the
        /// AskToDownloadUpdates setting is off.
        /// </summary>
        public static RoutedUICommand DownloadUpdates
        {
            get { return _downloadUpdates; }
        }
        #endregion

        #region IgnoreUpdates Command
        private static RoutedUICommand _ignoreUpdates;
        /// <summary>
        /// CheckForUpdatesWindow handles this command by storing every offered release name in the
        /// UpdatesDeclined setting.
        /// </summary>
        public static RoutedUICommand IgnoreUpdates
        {
            get { return _ignoreUpdates; }
        }
        #endregion

        #region About Box Command
        private static RoutedUICommand _aboutBox;
        public static RoutedUICommand AboutBox
        {
            get { return _aboutBox; }
        }
        #endregion

        #region Generate Unlock Code
        private static RoutedUICommand _generateUnlockCode;
        public static RoutedUICommand GenUnlockCode
        {
            get { return _generateUnlockCode; }
        }
        #endregion

        private static RoutedUICommand _asReceivedAsLeftReport;

        #region SelectGauges Command
        private static RoutedUICommand _selectGauge;
        public static RoutedUICommand SelectGauge
        {
            get
            {
                return _selectGauge;
            }
        }
        #endregion

        #region ExecuteUpate Command
        /// <summary>
        /// A command distinct from UpdateGauge even though both show the same text.
        /// </summary>
        private static RoutedUICommand _executeUpdate;
        public static RoutedUICommand ExecuteUpdate
        {
            get
            {
                return _executeUpdate;
            }
        }
        #endregion
    }
}
