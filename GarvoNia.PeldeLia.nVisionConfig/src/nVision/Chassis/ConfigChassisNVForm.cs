/*
 * Shows and edits the settings of one nVision chassis on a borderless form, writing each change
 * straight back to the ChassisnVision object. Init stores the chassis and firmware manager, fills
 * every control from chassis properties, and maps stored timeouts onto trackbar positions through
 * three static TimeSpan lists and FindBestMatchIndex. Features the chassis rejects with
 * NotSupportedException are disabled or hidden rather than failing the whole form. The message
 * store and custom logging interval boxes restart a one-shot two-second timer on each edit; when
 * it fires, ValidateChildren runs on the UI thread so their Validating and Validated handlers
 * check and commit the text. Init must run before any handler, since every handler dereferences
 * _chassis, and Deinit detaches the firmware event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Timers;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common;
using GarvoNia.Common.Communication.Sniffer;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules;
using GarvoNia.PeldeLia.nVisionConfig.Properties;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using Resources=GarvoNia.PeldeLia.nVisionConfig.Properties.Resources;
using Settings = GarvoNia.PeldeLia.nVisionConfig.Properties.Settings;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis
{
    public class ConfigChassisNVForm : ConfigChassisForm
    {
        /// <summary>
        /// Supplied by Init and queried for available updates; cleared by Deinit.
        /// </summary>
        private FirmwareManager _firmwareManager;
        /// <summary>
        /// Chassis being edited; every handler reads it and most write to it, so it must be set by
        /// Init first.
        /// </summary>
        private ChassisnVision _chassis;
        /// <summary>
        /// Kept so Deinit can detach the same delegate instance that Init attached.
        /// </summary>
        private FirmwareManager.FirmwareEventHandler _firmwareEventHandler;
        /// <summary>
        /// One-shot 2000 ms timer that delays validation of the message store and custom interval
        /// boxes until typing pauses; its Elapsed event runs off the UI thread.
        /// </summary>
        System.Timers.Timer _timerValidate = new System.Timers.Timer(2000);
        /// <summary>
        /// Message store text as it was before the latest keypress, restored by TextChanged when an
        /// edit exceeds 32 characters.
        /// </summary>
        string _messageStorePrevText = string.Empty;

        #region Designer generated code
        /// <summary>
        /// Signature used to marshal _validateForm back onto the UI thread.
        /// </summary>
        private delegate void ValidForm();
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label _lblModel;
        private System.Windows.Forms.Label _lblSerialNumber;
        private System.Windows.Forms.Label _lblFirmwareVersion;
        private System.Windows.Forms.TextBox _tbMessageStore;
        private System.Windows.Forms.TrackBar _trackBacklightShutoffTime;
        private System.Windows.Forms.TrackBar _trackAutoShutoffTime;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label lblAutoShutoffTime;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.TrackBar _trackLoggingInterval;
        private System.Windows.Forms.Label lblBacklightShutoffTime;
        private System.Windows.Forms.Label _lblCustomIntervalFormat;
        private System.Windows.Forms.PictureBox _pbScreenLockPassword;
        private System.Windows.Forms.TextBox _tbSerialNumber;
        private System.Windows.Forms.Panel panel8;
        private System.Windows.Forms.PictureBox _pbAdminPassword;
        private System.Windows.Forms.Button _btnChangeAdminPassword;
        private System.Windows.Forms.Button _btnChangeLockoutPassword;
        private System.Windows.Forms.Button _btnGenUnlock;
        private System.Windows.Forms.Panel adminPasswordPanel;
        private System.Windows.Forms.Label _lblFirmwareUpdate;
        private System.Windows.Forms.Label _lblLoggingInterval;
        private System.Windows.Forms.MaskedTextBox _tbLoggingInterval;
        private System.Windows.Forms.ToolTip _toolTip;
        private System.Windows.Forms.Label _lblCPLDVersionHeader;
        private System.Windows.Forms.Label _lblCPLDVersion;
        private System.Windows.Forms.Panel panel9;
        private System.Windows.Forms.Button _btnEditAvailableScreens;
        private System.Windows.Forms.Label _lblAvailableScreens;
        private System.Windows.Forms.Label _lblScreenEnabled;
        private System.Windows.Forms.Label _lblShowScreenNumber;
        private System.Windows.Forms.CheckBox _ckShowScreenNumber;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Label _lblRecordingTime;
        private System.Windows.Forms.Label _lblEnableRunTags;
        private System.Windows.Forms.CheckBox _ckEnableRunTags;
        private System.Windows.Forms.Label _lblPredefinedRunTags;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.CheckBox _ckPredefinedRunTags;
        private System.Windows.Forms.Button _btnEditPredefinedRunTags;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
        private System.Windows.Forms.CheckBox _ckShowMessageStoreAtStartup;
        private System.Windows.Forms.Panel panel5;
        private System.Windows.Forms.Label _lblShowMessageStoreAtStartup;
        private Button _btnWatchComm;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the tooltip created in InitializeComponent, so disposing it releases
            // that too.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.Label label1;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigChassisNVForm));
            System.Windows.Forms.Label label2;
            System.Windows.Forms.Label label4;
            System.Windows.Forms.Label label5;
            System.Windows.Forms.Label label6;
            System.Windows.Forms.Label label8;
            System.Windows.Forms.Panel panel2;
            this.lblBacklightShutoffTime = new System.Windows.Forms.Label();
            this._trackBacklightShutoffTime = new System.Windows.Forms.TrackBar();
            System.Windows.Forms.Label label3;
            System.Windows.Forms.Label _lblAdminPassword;
            System.Windows.Forms.Panel panel6;
            this._pbScreenLockPassword = new System.Windows.Forms.PictureBox();
            this._btnChangeLockoutPassword = new System.Windows.Forms.Button();
            System.Windows.Forms.Label label7;
            this._lblShowMessageStoreAtStartup = new System.Windows.Forms.Label();
            this._lblLoggingInterval = new System.Windows.Forms.Label();
            this._trackLoggingInterval = new System.Windows.Forms.TrackBar();
            this.adminPasswordPanel = new System.Windows.Forms.Panel();
            this._btnGenUnlock = new System.Windows.Forms.Button();
            this._pbAdminPassword = new System.Windows.Forms.PictureBox();
            this._btnChangeAdminPassword = new System.Windows.Forms.Button();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this._lblModel = new System.Windows.Forms.Label();
            this._lblFirmwareVersion = new System.Windows.Forms.Label();
            this._tbMessageStore = new System.Windows.Forms.TextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lblAutoShutoffTime = new System.Windows.Forms.Label();
            this._trackAutoShutoffTime = new System.Windows.Forms.TrackBar();
            this.panel3 = new System.Windows.Forms.Panel();
            this.panel8 = new System.Windows.Forms.Panel();
            this._tbSerialNumber = new System.Windows.Forms.TextBox();
            this._lblSerialNumber = new System.Windows.Forms.Label();
            this._lblFirmwareUpdate = new System.Windows.Forms.Label();
            this.panel9 = new System.Windows.Forms.Panel();
            this._lblCPLDVersion = new System.Windows.Forms.Label();
            this._lblCPLDVersionHeader = new System.Windows.Forms.Label();
            this._lblAvailableScreens = new System.Windows.Forms.Label();
            this._lblShowScreenNumber = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel();
            this._lblRecordingTime = new System.Windows.Forms.Label();
            this._tbLoggingInterval = new System.Windows.Forms.MaskedTextBox();
            this._lblCustomIntervalFormat = new System.Windows.Forms.Label();
            this._ckShowScreenNumber = new System.Windows.Forms.CheckBox();
            this._lblEnableRunTags = new System.Windows.Forms.Label();
            this._ckEnableRunTags = new System.Windows.Forms.CheckBox();
            this._lblPredefinedRunTags = new System.Windows.Forms.Label();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this._ckPredefinedRunTags = new System.Windows.Forms.CheckBox();
            this._btnEditPredefinedRunTags = new System.Windows.Forms.Button();
            this.flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            this._lblScreenEnabled = new System.Windows.Forms.Label();
            this._btnEditAvailableScreens = new System.Windows.Forms.Button();
            this.panel5 = new System.Windows.Forms.Panel();
            this._ckShowMessageStoreAtStartup = new System.Windows.Forms.CheckBox();
            this._btnWatchComm = new System.Windows.Forms.Button();
            this._toolTip = new System.Windows.Forms.ToolTip(this.components);
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            label4 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            label6 = new System.Windows.Forms.Label();
            label8 = new System.Windows.Forms.Label();
            panel2 = new System.Windows.Forms.Panel();
            label3 = new System.Windows.Forms.Label();
            _lblAdminPassword = new System.Windows.Forms.Label();
            panel6 = new System.Windows.Forms.Panel();
            label7 = new System.Windows.Forms.Label();
            panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._trackBacklightShutoffTime)).BeginInit();
            panel6.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbScreenLockPassword)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._trackLoggingInterval)).BeginInit();
            this.adminPasswordPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbAdminPassword)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._trackAutoShutoffTime)).BeginInit();
            this.panel8.SuspendLayout();
            this.panel9.SuspendLayout();
            this.panel4.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel2.SuspendLayout();
            this.panel5.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
            label2.Name = "label2";
            // 
            // label4
            // 
            resources.ApplyResources(label4, "label4");
            label4.Name = "label4";
            // 
            // label5
            // 
            resources.ApplyResources(label5, "label5");
            label5.Name = "label5";
            // 
            // label6
            // 
            resources.ApplyResources(label6, "label6");
            label6.Name = "label6";
            // 
            // label8
            // 
            resources.ApplyResources(label8, "label8");
            label8.Name = "label8";
            // 
            // panel2
            // 
            this.tableLayoutPanel1.SetColumnSpan(panel2, 2);
            panel2.Controls.Add(this.lblBacklightShutoffTime);
            panel2.Controls.Add(this._trackBacklightShutoffTime);
            resources.ApplyResources(panel2, "panel2");
            panel2.Name = "panel2";
            // 
            // lblBacklightShutoffTime
            // 
            resources.ApplyResources(this.lblBacklightShutoffTime, "lblBacklightShutoffTime");
            this.lblBacklightShutoffTime.Name = "lblBacklightShutoffTime";
            // 
            // _trackBacklightShutoffTime
            // 
            resources.ApplyResources(this._trackBacklightShutoffTime, "_trackBacklightShutoffTime");
            this._trackBacklightShutoffTime.Minimum = -1;
            this._trackBacklightShutoffTime.Name = "_trackBacklightShutoffTime";
            this._trackBacklightShutoffTime.TickStyle = System.Windows.Forms.TickStyle.None;
            this._trackBacklightShutoffTime.Value = -1;
            this._trackBacklightShutoffTime.ValueChanged += new System.EventHandler(this.trackBacklightShutoffTime_ValueChanged);
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // _lblAdminPassword
            // 
            resources.ApplyResources(_lblAdminPassword, "_lblAdminPassword");
            _lblAdminPassword.Name = "_lblAdminPassword";
            // 
            // panel6
            // 
            this.tableLayoutPanel1.SetColumnSpan(panel6, 3);
            panel6.Controls.Add(this._pbScreenLockPassword);
            panel6.Controls.Add(this._btnChangeLockoutPassword);
            resources.ApplyResources(panel6, "panel6");
            panel6.Name = "panel6";
            // 
            // _pbScreenLockPassword
            // 
            resources.ApplyResources(this._pbScreenLockPassword, "_pbScreenLockPassword");
            this._pbScreenLockPassword.Image = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.CC_GUI_unlock;
            this._pbScreenLockPassword.Name = "_pbScreenLockPassword";
            this._pbScreenLockPassword.TabStop = false;
            // 
            // _btnChangeLockoutPassword
            // 
            resources.ApplyResources(this._btnChangeLockoutPassword, "_btnChangeLockoutPassword");
            this._btnChangeLockoutPassword.Name = "_btnChangeLockoutPassword";
            this._btnChangeLockoutPassword.UseVisualStyleBackColor = true;
            this._btnChangeLockoutPassword.Click += new System.EventHandler(this._btnChangeLockoutPassword_Click);
            // 
            // label7
            // 
            resources.ApplyResources(label7, "label7");
            label7.Name = "label7";
            // 
            // _lblShowMessageStoreAtStartup
            // 
            resources.ApplyResources(this._lblShowMessageStoreAtStartup, "_lblShowMessageStoreAtStartup");
            this._lblShowMessageStoreAtStartup.Name = "_lblShowMessageStoreAtStartup";
            // 
            // _lblLoggingInterval
            // 
            resources.ApplyResources(this._lblLoggingInterval, "_lblLoggingInterval");
            this._lblLoggingInterval.Name = "_lblLoggingInterval";
            // 
            // _trackLoggingInterval
            // 
            resources.ApplyResources(this._trackLoggingInterval, "_trackLoggingInterval");
            this._trackLoggingInterval.Minimum = -1;
            this._trackLoggingInterval.Name = "_trackLoggingInterval";
            this._trackLoggingInterval.TickStyle = System.Windows.Forms.TickStyle.None;
            this._trackLoggingInterval.Value = -1;
            this._trackLoggingInterval.ValueChanged += new System.EventHandler(this._trackLoggingInterval_ValueChanged);
            // 
            // adminPasswordPanel
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.adminPasswordPanel, 3);
            this.adminPasswordPanel.Controls.Add(this._btnGenUnlock);
            this.adminPasswordPanel.Controls.Add(this._pbAdminPassword);
            this.adminPasswordPanel.Controls.Add(this._btnChangeAdminPassword);
            resources.ApplyResources(this.adminPasswordPanel, "adminPasswordPanel");
            this.adminPasswordPanel.Name = "adminPasswordPanel";
            // 
            // _btnGenUnlock
            // 
            resources.ApplyResources(this._btnGenUnlock, "_btnGenUnlock");
            this._btnGenUnlock.Name = "_btnGenUnlock";
            this._btnGenUnlock.UseVisualStyleBackColor = true;
            this._btnGenUnlock.Click += new System.EventHandler(this._btnGenUnlock_Click);
            // 
            // _pbAdminPassword
            // 
            resources.ApplyResources(this._pbAdminPassword, "_pbAdminPassword");
            this._pbAdminPassword.Image = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.CC_GUI_unlock;
            this._pbAdminPassword.Name = "_pbAdminPassword";
            this._pbAdminPassword.TabStop = false;
            // 
            // _btnChangeAdminPassword
            // 
            resources.ApplyResources(this._btnChangeAdminPassword, "_btnChangeAdminPassword");
            this._btnChangeAdminPassword.Name = "_btnChangeAdminPassword";
            this._btnChangeAdminPassword.UseVisualStyleBackColor = true;
            this._btnChangeAdminPassword.Click += new System.EventHandler(this._btnChangeAdminPassword_Click);
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(label1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(label6, 0, 9);
            this.tableLayoutPanel1.Controls.Add(label5, 0, 8);
            this.tableLayoutPanel1.Controls.Add(label4, 0, 6);
            this.tableLayoutPanel1.Controls.Add(label2, 0, 3);
            this.tableLayoutPanel1.Controls.Add(label8, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this._lblModel, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this._lblFirmwareVersion, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this._tbMessageStore, 1, 6);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 1, 8);
            this.tableLayoutPanel1.Controls.Add(panel2, 1, 9);
            this.tableLayoutPanel1.Controls.Add(this.panel3, 4, 1);
            this.tableLayoutPanel1.Controls.Add(label3, 0, 10);
            this.tableLayoutPanel1.Controls.Add(_lblAdminPassword, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.adminPasswordPanel, 1, 4);
            this.tableLayoutPanel1.Controls.Add(panel6, 1, 5);
            this.tableLayoutPanel1.Controls.Add(label7, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.panel8, 1, 2);
            this.tableLayoutPanel1.Controls.Add(this._lblFirmwareUpdate, 2, 3);
            this.tableLayoutPanel1.Controls.Add(this.panel9, 2, 2);
            this.tableLayoutPanel1.Controls.Add(this._lblAvailableScreens, 0, 11);
            this.tableLayoutPanel1.Controls.Add(this._lblShowScreenNumber, 0, 12);
            this.tableLayoutPanel1.Controls.Add(this.panel4, 1, 10);
            this.tableLayoutPanel1.Controls.Add(this._ckShowScreenNumber, 1, 12);
            this.tableLayoutPanel1.Controls.Add(this._lblEnableRunTags, 0, 13);
            this.tableLayoutPanel1.Controls.Add(this._ckEnableRunTags, 1, 13);
            this.tableLayoutPanel1.Controls.Add(this._lblPredefinedRunTags, 0, 14);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 1, 14);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel2, 1, 11);
            this.tableLayoutPanel1.Controls.Add(this.panel5, 0, 7);
            this.tableLayoutPanel1.Controls.Add(this._btnWatchComm, 5, 14);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // _lblModel
            // 
            resources.ApplyResources(this._lblModel, "_lblModel");
            this._lblModel.Name = "_lblModel";
            // 
            // _lblFirmwareVersion
            // 
            resources.ApplyResources(this._lblFirmwareVersion, "_lblFirmwareVersion");
            this._lblFirmwareVersion.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
            this._lblFirmwareVersion.Name = "_lblFirmwareVersion";
            // 
            // _tbMessageStore
            // 
            this.tableLayoutPanel1.SetColumnSpan(this._tbMessageStore, 3);
            resources.ApplyResources(this._tbMessageStore, "_tbMessageStore");
            this._tbMessageStore.Name = "_tbMessageStore";
            this._tbMessageStore.TextChanged += new System.EventHandler(this._tbMessageStore_TextChanged);
            this._tbMessageStore.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this._tbMessageStore_KeyPress);
            this._tbMessageStore.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this._tbMessageStore_PreviewKeyDown);
            this._tbMessageStore.Validating += new System.ComponentModel.CancelEventHandler(this._tbMessageStore_Validating);
            this._tbMessageStore.Validated += new System.EventHandler(this._tbMessageStore_Validated);
            // 
            // panel1
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.panel1, 2);
            this.panel1.Controls.Add(this.lblAutoShutoffTime);
            this.panel1.Controls.Add(this._trackAutoShutoffTime);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // lblAutoShutoffTime
            // 
            resources.ApplyResources(this.lblAutoShutoffTime, "lblAutoShutoffTime");
            this.lblAutoShutoffTime.Name = "lblAutoShutoffTime";
            // 
            // _trackAutoShutoffTime
            // 
            resources.ApplyResources(this._trackAutoShutoffTime, "_trackAutoShutoffTime");
            this._trackAutoShutoffTime.Minimum = -1;
            this._trackAutoShutoffTime.Name = "_trackAutoShutoffTime";
            this._trackAutoShutoffTime.TickStyle = System.Windows.Forms.TickStyle.None;
            this._trackAutoShutoffTime.Value = -1;
            this._trackAutoShutoffTime.ValueChanged += new System.EventHandler(this.trackAutoShutoffTime_ValueChanged);
            // 
            // panel3
            // 
            this.panel3.BackgroundImage = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.nVision_400;
            resources.ApplyResources(this.panel3, "panel3");
            this.tableLayoutPanel1.SetColumnSpan(this.panel3, 2);
            this.panel3.Name = "panel3";
            this.tableLayoutPanel1.SetRowSpan(this.panel3, 13);
            // 
            // panel8
            // 
            this.panel8.Controls.Add(this._tbSerialNumber);
            this.panel8.Controls.Add(this._lblSerialNumber);
            resources.ApplyResources(this.panel8, "panel8");
            this.panel8.Name = "panel8";
            // 
            // _tbSerialNumber
            // 
            resources.ApplyResources(this._tbSerialNumber, "_tbSerialNumber");
            this._tbSerialNumber.Name = "_tbSerialNumber";
            this._tbSerialNumber.TextChanged += new System.EventHandler(this._tbSerialNumber_TextChanged);
            this._tbSerialNumber.Leave += new System.EventHandler(this._tbSerialNumber_Leave);
            this._tbSerialNumber.Validating += new System.ComponentModel.CancelEventHandler(this._tbSerialNumber_Validating);
            this._tbSerialNumber.Validated += new System.EventHandler(this._tbSerialNumber_Validated);
            // 
            // _lblSerialNumber
            // 
            resources.ApplyResources(this._lblSerialNumber, "_lblSerialNumber");
            this._lblSerialNumber.Name = "_lblSerialNumber";
            this._lblSerialNumber.DoubleClick += new System.EventHandler(this._lblSerialNumber_DoubleClick);
            // 
            // _lblFirmwareUpdate
            // 
            resources.ApplyResources(this._lblFirmwareUpdate, "_lblFirmwareUpdate");
            this._lblFirmwareUpdate.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
            this.tableLayoutPanel1.SetColumnSpan(this._lblFirmwareUpdate, 2);
            this._lblFirmwareUpdate.Name = "_lblFirmwareUpdate";
            this._toolTip.SetToolTip(this._lblFirmwareUpdate, resources.GetString("_lblFirmwareUpdate.ToolTip"));
            // 
            // panel9
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.panel9, 2);
            this.panel9.Controls.Add(this._lblCPLDVersion);
            this.panel9.Controls.Add(this._lblCPLDVersionHeader);
            resources.ApplyResources(this.panel9, "panel9");
            this.panel9.Name = "panel9";
            // 
            // _lblCPLDVersion
            // 
            resources.ApplyResources(this._lblCPLDVersion, "_lblCPLDVersion");
            this._lblCPLDVersion.Name = "_lblCPLDVersion";
            // 
            // _lblCPLDVersionHeader
            // 
            resources.ApplyResources(this._lblCPLDVersionHeader, "_lblCPLDVersionHeader");
            this._lblCPLDVersionHeader.Name = "_lblCPLDVersionHeader";
            // 
            // _lblAvailableScreens
            // 
            resources.ApplyResources(this._lblAvailableScreens, "_lblAvailableScreens");
            this._lblAvailableScreens.Name = "_lblAvailableScreens";
            // 
            // _lblShowScreenNumber
            // 
            resources.ApplyResources(this._lblShowScreenNumber, "_lblShowScreenNumber");
            this._lblShowScreenNumber.Name = "_lblShowScreenNumber";
            // 
            // panel4
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.panel4, 3);
            this.panel4.Controls.Add(this._lblRecordingTime);
            this.panel4.Controls.Add(this._tbLoggingInterval);
            this.panel4.Controls.Add(this._lblCustomIntervalFormat);
            this.panel4.Controls.Add(this._lblLoggingInterval);
            this.panel4.Controls.Add(this._trackLoggingInterval);
            resources.ApplyResources(this.panel4, "panel4");
            this.panel4.Name = "panel4";
            // 
            // _lblRecordingTime
            // 
            resources.ApplyResources(this._lblRecordingTime, "_lblRecordingTime");
            this._lblRecordingTime.Name = "_lblRecordingTime";
            // 
            // _tbLoggingInterval
            // 
            resources.ApplyResources(this._tbLoggingInterval, "_tbLoggingInterval");
            this._tbLoggingInterval.InsertKeyMode = System.Windows.Forms.InsertKeyMode.Overwrite;
            this._tbLoggingInterval.Name = "_tbLoggingInterval";
            this._tbLoggingInterval.TextChanged += new System.EventHandler(this._tbLoggingInterval_TextChanged);
            this._tbLoggingInterval.Validating += new System.ComponentModel.CancelEventHandler(this._tbLoggingInterval_Validating);
            this._tbLoggingInterval.Validated += new System.EventHandler(this._tbLoggingInterval_Validated);
            // 
            // _lblCustomIntervalFormat
            // 
            resources.ApplyResources(this._lblCustomIntervalFormat, "_lblCustomIntervalFormat");
            this._lblCustomIntervalFormat.Name = "_lblCustomIntervalFormat";
            // 
            // _ckShowScreenNumber
            // 
            resources.ApplyResources(this._ckShowScreenNumber, "_ckShowScreenNumber");
            this._ckShowScreenNumber.Name = "_ckShowScreenNumber";
            this._ckShowScreenNumber.UseVisualStyleBackColor = true;
            this._ckShowScreenNumber.CheckedChanged += new System.EventHandler(this._ckShowScreenNumber_CheckedChanged);
            // 
            // _lblEnableRunTags
            // 
            resources.ApplyResources(this._lblEnableRunTags, "_lblEnableRunTags");
            this._lblEnableRunTags.Name = "_lblEnableRunTags";
            // 
            // _ckEnableRunTags
            // 
            resources.ApplyResources(this._ckEnableRunTags, "_ckEnableRunTags");
            this._ckEnableRunTags.Name = "_ckEnableRunTags";
            this._ckEnableRunTags.UseVisualStyleBackColor = true;
            this._ckEnableRunTags.CheckedChanged += new System.EventHandler(this._ckEnableRunTags_CheckedChanged);
            // 
            // _lblPredefinedRunTags
            // 
            resources.ApplyResources(this._lblPredefinedRunTags, "_lblPredefinedRunTags");
            this._lblPredefinedRunTags.Name = "_lblPredefinedRunTags";
            // 
            // flowLayoutPanel1
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.flowLayoutPanel1, 2);
            this.flowLayoutPanel1.Controls.Add(this._ckPredefinedRunTags);
            this.flowLayoutPanel1.Controls.Add(this._btnEditPredefinedRunTags);
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // _ckPredefinedRunTags
            // 
            resources.ApplyResources(this._ckPredefinedRunTags, "_ckPredefinedRunTags");
            this._ckPredefinedRunTags.Name = "_ckPredefinedRunTags";
            this._ckPredefinedRunTags.UseVisualStyleBackColor = true;
            this._ckPredefinedRunTags.Padding = new System.Windows.Forms.Padding(15, 0, 10, 0);
            this._ckPredefinedRunTags.CheckedChanged += new System.EventHandler(this._ckPredefinedRunTags_CheckedChanged);
            // 
            // _btnEditPredefinedRunTags
            // 
            resources.ApplyResources(this._btnEditPredefinedRunTags, "_btnEditPredefinedRunTags");
            this._btnEditPredefinedRunTags.Name = "_btnEditPredefinedRunTags";
            this._btnEditPredefinedRunTags.UseVisualStyleBackColor = true;
            this._btnEditPredefinedRunTags.Click += new System.EventHandler(this._btnEditPredefinedRunTags_Click);
            // 
            // flowLayoutPanel2
            // 
            resources.ApplyResources(this.flowLayoutPanel2, "flowLayoutPanel2");
            this.tableLayoutPanel1.SetColumnSpan(this.flowLayoutPanel2, 2);
            this.flowLayoutPanel2.Controls.Add(this._lblScreenEnabled);
            this.flowLayoutPanel2.Controls.Add(this._btnEditAvailableScreens);
            this.flowLayoutPanel2.Name = "flowLayoutPanel2";
            // 
            // _lblScreenEnabled
            // 
            resources.ApplyResources(this._lblScreenEnabled, "_lblScreenEnabled");
            this._lblScreenEnabled.Name = "_lblScreenEnabled";
            // 
            // _btnEditAvailableScreens
            // 
            resources.ApplyResources(this._btnEditAvailableScreens, "_btnEditAvailableScreens");
            this._btnEditAvailableScreens.Name = "_btnEditAvailableScreens";
            this._btnEditAvailableScreens.UseVisualStyleBackColor = true;
            this._btnEditAvailableScreens.Click += new System.EventHandler(this._btnEditAvailableScreens_Click);
            // 
            // panel5
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.panel5, 3);
            this.panel5.Controls.Add(this._ckShowMessageStoreAtStartup);
            this.panel5.Controls.Add(this._lblShowMessageStoreAtStartup);
            resources.ApplyResources(this.panel5, "panel5");
            this.panel5.Name = "panel5";
            // 
            // _ckShowMessageStoreAtStartup
            // 
            resources.ApplyResources(this._ckShowMessageStoreAtStartup, "_ckShowMessageStoreAtStartup");
            this._ckShowMessageStoreAtStartup.Name = "_ckShowMessageStoreAtStartup";
            this._ckShowMessageStoreAtStartup.UseVisualStyleBackColor = true;
            this._ckShowMessageStoreAtStartup.CheckedChanged += new System.EventHandler(this._ckShowMessageStoreAtStartup_CheckedChanged);
            // 
            // _btnWatchComm
            // 
            resources.ApplyResources(this._btnWatchComm, "_btnWatchComm");
            this._btnWatchComm.Name = "_btnWatchComm";
            this._btnWatchComm.UseVisualStyleBackColor = true;
            this._btnWatchComm.Click += new System.EventHandler(this._btnWatchComm_Click);
            // 
            // ConfigChassisNVForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb( ((int)(((byte)(240)))), ((int)(((byte)(240)))), ((int)(((byte)(240)))));
            this.ControlBox = false;
            this.Controls.Add(this.tableLayoutPanel1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigChassisNVForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Validating += new System.ComponentModel.CancelEventHandler(this.ConfigChassisNVForm_Validating);
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._trackBacklightShutoffTime)).EndInit();
            panel6.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._pbScreenLockPassword)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._trackLoggingInterval)).EndInit();
            this.adminPasswordPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._pbAdminPassword)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._trackAutoShutoffTime)).EndInit();
            this.panel8.ResumeLayout(false);
            this.panel8.PerformLayout();
            this.panel9.ResumeLayout(false);
            this.panel9.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel4.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.flowLayoutPanel2.ResumeLayout(false);
            this.flowLayoutPanel2.PerformLayout();
            this.panel5.ResumeLayout(false);
            this.panel5.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
        }
        public ConfigChassisNVForm()
        {
            // The designer sets each trackbar to -1 before its ValueChanged handler is attached,
            // so no handler runs here while _chassis is still null.
            InitializeComponent();
            // AutoReset false makes the timer fire once per start; TextChanged handlers re-arm it
            // on each edit.
            _timerValidate.AutoReset = false;
            _timerValidate.Elapsed += new ElapsedEventHandler(_timerValidate_Elapsed);
            _timerValidate.Enabled = false;

            // Removing the button from its panel means it is never shown, whatever the designer
            // layout says.
            _btnGenUnlock.Parent.Controls.Remove(_btnGenUnlock);
        }

        private void _validateForm()
        {
            // The timer raises Elapsed on a thread-pool thread, so the call is re-issued on the
            // form's thread before touching controls.
            if (this.InvokeRequired)
            {
                this.Invoke(new ValidForm(this._validateForm));
                return;
            }

            // Raises Validating and Validated on child controls, which is where the message store
            // and custom interval are checked and stored.
            this.ValidateChildren();
        }

        void _timerValidate_Elapsed(object sender, ElapsedEventArgs e)
        {
            _validateForm();
        }

        private void ConfigChassisNVForm_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any pending delayed validation is dropped once the form itself validates.
            _timerValidate.Enabled = false;
        }

        /// <summary>
        /// Returns false only when an InvalidCastException is caught; other unhandled exceptions
        /// propagate, and feature-specific failures are handled in the inner try blocks.
        /// </summary>
        public override bool Init(ChassisnVision chassis, FirmwareManager firmwareManager)
        {
            _firmwareManager = firmwareManager;
 
            _firmwareEventHandler = new FirmwareManager.FirmwareEventHandler(_firmwareManager_FirmwareChanged);
            _firmwareManager.FirmwareChanged += _firmwareEventHandler;

            ResourceManager resources = new ResourceManager("nVisionConfig", Assembly.GetExecutingAssembly());
            string messageBackup = Resources.Custom;

            bool success = false;
            try
            {
                // _chassis is assigned before the trackbar handlers are called below, because each
                // of them writes to it.
                _chassis = chassis;
                _trackAutoShutoffTime.Minimum = 0;
                _trackAutoShutoffTime.Maximum = _autoShutoffList.Count - 1;
                _trackBacklightShutoffTime.Minimum = 0;
                _trackBacklightShutoffTime.Maximum = _backlightShutoffList.Count - 1;
                _trackLoggingInterval.Minimum = 0;
                // Maximum is Count, not Count - 1, giving one extra position past the last preset
                // that means a custom interval typed into _tbLoggingInterval.
                _trackLoggingInterval.Maximum = _loggingIntervalList.Count;

                _lblModel.Text = _chassis.Model;
                _lblSerialNumber.Text = _chassis.SerialNumber;
                _tbSerialNumber.Text = _chassis.SerialNumber;
                _lblFirmwareVersion.Text = _chassis.FirmwareVersion;

                // A password of 0 means none is set: the open lock icon and "set" caption show;
                // any other value shows the closed lock and "change".
                _pbAdminPassword.Image = (_chassis.AdminPassword == 0 ? Resources.CC_GUI_unlock : Resources.CC_GUI_lock);
                _btnChangeAdminPassword.Text = (_chassis.AdminPassword != 0 ? Resources.ChangePassword : Resources.SetPassword);
                _pbScreenLockPassword.Image = (_chassis.ScreenLockPassword == 0 ? Resources.CC_GUI_unlock : Resources.CC_GUI_lock);
                _btnChangeLockoutPassword.Text = (_chassis.ScreenLockPassword != 0 ? Resources.ChangePassword : Resources.SetPassword);

                // The stored timeout is snapped to the nearest preset and the handler is called
                // directly so the label text and chassis value agree with that preset.
                _trackAutoShutoffTime.Value = FindBestMatchIndex(_autoShutoffList, _chassis.AutoshutoffTimeout);
                trackAutoShutoffTime_ValueChanged(this, new EventArgs());

                _trackBacklightShutoffTime.Value = FindBestMatchIndex(_backlightShutoffList, _chassis.BacklightTimeout);
                trackBacklightShutoffTime_ValueChanged(this, new EventArgs());

                // Seeding _messageStorePrevText gives TextChanged a valid text to fall back on
                // before any key has been pressed.
                _tbMessageStore.Text = _messageStorePrevText = _chassis.MessageStore;


                int loggingIntervalIndex = FindBestMatchIndex(_loggingIntervalList, _chassis.LoggingInterval);
                // Only an exact preset match selects that position; the custom box then gets the
                // last custom value saved in application settings.
                if ((_loggingIntervalList[loggingIntervalIndex] - _chassis.LoggingInterval).TotalMilliseconds == 0)
                {
                    _trackLoggingInterval.Value = loggingIntervalIndex;
                    _tbLoggingInterval.Text = Settings.Default.CustomLoggingInterval;
                }
                else
                {
                    // Non-preset intervals are shown as total minutes and seconds, e.g. 90 s gives
                    // "01:30" and 75 min gives "75:00", and the trackbar goes to the custom
                    // position.
                    _tbLoggingInterval.Text = string.Format("{0:D2}:{1:D2}", (int)_chassis.LoggingInterval.TotalMinutes, _chassis.LoggingInterval.Seconds);
                    _trackLoggingInterval.Value = _trackLoggingInterval.Maximum;
                }

                // Called even if Value did not change so that the label, enabled state, validation
                // and recording time are refreshed.
                _trackLoggingInterval_ValueChanged(this, new EventArgs());

                try
                {
                    // A NotSupportedException from CPLDVersion hides both CPLD labels; any other
                    // exception is traced and the labels stay as the designer left them.
                    _lblCPLDVersion.Text = _chassis.CPLDVersion.ToString();
                    _lblCPLDVersion.Visible = true;
                    _lblCPLDVersionHeader.Visible = true;
                }
                catch (NotSupportedException)
                {
                    _lblCPLDVersion.Visible = false;
                    _lblCPLDVersionHeader.Visible = false;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }

                try
                {
                    // Controls are enabled first so that only a NotSupportedException leaves them
                    // disabled with the not-supported text.
                    _lblAvailableScreens.Enabled = true;
                    _lblScreenEnabled.Enabled = true;
                    _btnEditAvailableScreens.Visible = true;
                    string availableScreenCount = _chassis.AvailableScreenList.Count.ToString();
                    string enabledScreenCount = _chassis.ScreensEnabled.Count.ToString();

                    _lblScreenEnabled.Text = string.Format(Resources.ScreensEnabledOfAvailable, enabledScreenCount, availableScreenCount);

                    foreach (ModuleBase module in _chassis.Modules)
                    {
                        if (module is ModuleBARO)
                        {
                            // Barometric modules can change the available screen list, so their
                            // property changes refresh the enabled/available count.
                            module.LANMEREX_PropertyChanged += moduleBaro_PropertyChanged;
                        }
                    }
                }
                catch (NotSupportedException)
                {
                    _lblAvailableScreens.Enabled = false;
                    _lblScreenEnabled.Enabled = false;
                    _lblScreenEnabled.Text = Resources.ScreensEnabledNotSupported;
                    _btnEditAvailableScreens.Visible = false;
                }
                catch (Exception)
                {
                }

                try
                {
                    // Resetting to false first means a true value always raises CheckedChanged,
                    // which writes it back to the chassis.
                    _ckShowScreenNumber.Checked = false;
                    _ckShowScreenNumber.Checked = _chassis.ShowScreenNumber;
                }
                catch (NotSupportedException)
                {
                    _lblShowScreenNumber.Enabled = false;
                    _ckShowScreenNumber.Enabled = false;
                }
                catch (Exception)
                {
                }

                try
                {
                    // Assigning Checked raises _ckEnableRunTags_CheckedChanged, which writes the
                    // value back and sets up the predefined-tags checkbox.
                    _ckEnableRunTags.Checked = _chassis.RunTagsEnabled;
                    _ckPredefinedRunTags.Enabled = _ckEnableRunTags.Checked && _ckEnableRunTags.Enabled;
                    if (_ckPredefinedRunTags.Enabled)
                    {
                        _ckPredefinedRunTags.Checked = _chassis.RunTagListEnabled;
                    }
                    if (!_chassis.RunTagsEnabled || !_chassis.RunTagListEnabled)
                    {
                        // The edit button is usable only when both run tags and the predefined
                        // list are enabled on the chassis.
                        _btnEditPredefinedRunTags.Enabled = false;
                    }
                }
                catch (Exception)
                {
                    // Any exception in the run-tag block disables every run-tag control, not just
                    // NotSupportedException.
                    _ckEnableRunTags.Checked = false;
                    _ckEnableRunTags.Enabled = false;
                    _ckPredefinedRunTags.Checked = false;
                    _ckPredefinedRunTags.Enabled = false;
                    _lblEnableRunTags.Enabled = false;
                    _lblPredefinedRunTags.Enabled = false;
                    _btnEditPredefinedRunTags.Enabled = false;
                }

                try
                {
                    _ckShowMessageStoreAtStartup.Checked = _chassis.ShowCustomStartupScreen;
                }
                catch (NotSupportedException)
                {
                    // Disabling before unchecking stops the CheckedChanged handler from writing
                    // false to the chassis.
                    _lblShowMessageStoreAtStartup.Enabled = false;
                    _ckShowMessageStoreAtStartup.Enabled = false;
                    _ckShowMessageStoreAtStartup.Checked = false;
                }

                // Sets the firmware-update label visibility now that _chassis and _firmwareManager
                // are both assigned.
                AvailableFirmwareChanged();

                success = true;
            }
            catch (InvalidCastException ex)
            {
                Trace.TraceError(ex.Message);
            }

            return success;
        }

        private void moduleBaro_PropertyChanged(LANMEREX_PropChangedEventArgs e)
        {
            // The label is enabled only when screen lists were supported in Init, so unsupported
            // chassis are never queried here.
            if (_lblScreenEnabled.Enabled && e.Sender is ModuleBARO)
            {
                string availableScreenCount = _chassis.AvailableScreenList.Count.ToString();
                string enabledScreenCount = _chassis.ScreensEnabled.Count.ToString();
                _lblScreenEnabled.Text = string.Format(Resources.ScreensEnabledOfAvailable, enabledScreenCount, availableScreenCount);
            }
        }

        /// <summary>
        /// Detaches only the firmware handler; both fields are nulled even when they were already
        /// null.
        /// </summary>
        public override void Deinit()
        {
            if (_firmwareManager != null)
            {
                if (_firmwareEventHandler != null)
                {
                    _firmwareManager.FirmwareChanged -= _firmwareEventHandler;
                }
            }
            _firmwareManager = null;
            _firmwareEventHandler = null;
        }

        private void _firmwareManager_FirmwareChanged(object sender, FirmwareManager.FirmwareEventArgs e)
        {
        }

        /// <summary>
        /// Returns the index of the entry nearest to timeSpan, with earlier entries winning ties
        /// because the comparison is strict; TimeSpan.MinValue or no usable entry yields 0.
        /// </summary>
        private int FindBestMatchIndex(List<TimeSpan> timespans, TimeSpan timeSpan)
        {
            int index = 0;
            if (timeSpan > TimeSpan.MinValue)
            {
                TimeSpan difference = TimeSpan.MaxValue;
                for (int i = 0; i < timespans.Count; i++)
                {
                    // Distances are compared as absolute milliseconds while difference keeps its
                    // sign, so Math.Abs is applied to both sides.
                    if (Math.Abs((timeSpan - timespans[i]).TotalMilliseconds) < Math.Abs(difference.TotalMilliseconds))
                    {
                        // Zero or negative values only match an exact zero-to-zero pair, so
                        // special entries such as -1 s or 0 are never picked as nearest
                        // neighbours. For example, a backlight timeout of -1 s skips every entry
                        // and returns the default 0, which is the -1 s entry; 12 s compares 7, 2,
                        // then 3 seconds away and returns index 2 (10 s).
                        if ((timeSpan.TotalMilliseconds <= 0 || timespans[i].TotalMilliseconds <= 0) && (!(timeSpan.TotalMilliseconds == 0 && timespans[i].TotalMilliseconds == 0)))
                        {
                            continue;
                        }

                        index = i;
                        difference = timeSpan - timespans[i];
                        if (difference.TotalMilliseconds == 0)
                        {
                            // An exact match cannot be beaten, so the search stops.
                            break;
                        }
                    }
                }
            }
            return index;
        }

        public static string TimeSpanShortString(TimeSpan timeSpan)
        {
            // Uses duration wording, where zero reads as "Always On".
            return TimeSpanShortString(timeSpan, false);
        }
        /// <summary>
        /// Builds a short English label; with returnHertz a sub-second span is shown as a rate, and
        /// zero is "0" instead of "Always On".
        /// </summary>
        private static string TimeSpanShortString(TimeSpan timeSpan, bool returnHertz)
        {
            if ((!returnHertz) && (timeSpan.TotalSeconds == 0))
            {
                return "Always On";
            }

            // -1 s is the "off" entry in the backlight list.
            if (timeSpan.TotalSeconds == -1)
            {
                return "Always Off";
            }

            if (returnHertz && timeSpan.TotalMilliseconds == 0)
            {
                return "0";
            }

            string second = "seconds";
            // Seconds of 0 also use the singular, which gives "per second" in the rate text.
            if (timeSpan.Seconds <= 1)
            {
                second = "second";
            }

            string minute = "minutes";
            if (timeSpan.Minutes == 1)
            {
                minute = "minute";
            }

            string hour = "hours";
            if (timeSpan.Hours == 1)
            {
                hour = "hour";
            }

            string day = "days";
            if (timeSpan.Days == 1)
            {
                day = "day";
            }

            string result = timeSpan.ToString();

            if (returnHertz && timeSpan.TotalMilliseconds < 1000 && timeSpan.TotalMilliseconds > 0)
            {
                // Rate is the reciprocal of the period in seconds, e.g. 200 ms gives 1 / 0.2 = "5
                // per second" and 500 ms gives "2 per second".
                result = (1 / (timeSpan.TotalMilliseconds / 1000)).ToString("F0") + " per " + second;
            }
            else if (timeSpan.TotalSeconds < 60)
            {
                result = string.Format("{0} {1}", timeSpan.Seconds, second);
            }
            else if (timeSpan.TotalMinutes < 60)
            {
                // Zero-valued parts are omitted, e.g. 90 s gives "1 minute 30 seconds" and 60
                // minutes falls to the hour branch as "1 hour".
                result = string.Format("{0} {1}", timeSpan.Minutes, minute);

                if (timeSpan.Seconds != 0)
                {
                    result += string.Format(" {0} {1}", timeSpan.Seconds, second);
                }
            }
            else if (timeSpan.TotalHours < 24)
            {
                result = string.Format("{0} {1}", timeSpan.Hours, hour);
                if (timeSpan.Minutes != 0)
                {
                    result += string.Format(" {0} {1}", timeSpan.Minutes, minute);
                }
                if (timeSpan.Seconds != 0)
                {
                    result += string.Format(" {0} {1}", timeSpan.Seconds, second);
                }
            }
            else if (timeSpan.TotalMilliseconds >= 1000)
            {
                // Spans of a day or more list days, then any non-zero hours, minutes and seconds.
                result = string.Format("{0} {1}", timeSpan.Days, day);
                if (timeSpan.Hours != 0)
                {
                    result += string.Format(" {0} {1}", timeSpan.Hours, hour);
                }
                if (timeSpan.Minutes != 0)
                {
                    result += string.Format(" {0} {1}", timeSpan.Minutes, minute);
                }
                if (timeSpan.Seconds != 0)
                {
                    result += string.Format(" {0} {1}", timeSpan.Seconds, second);
                }
            }
            return result;
        }

        #region Autoshutoff
        /// <summary>
        /// Auto-shutoff presets in trackbar order; the final zero entry is shown as "Always On".
        /// </summary>
        static private List<TimeSpan> _autoShutoffList = new List<TimeSpan>() {
            new TimeSpan(0,0,30),
            new TimeSpan(0,0,45),
            new TimeSpan(0,1,0),
            new TimeSpan(0,2,0),
            new TimeSpan(0,3,0),
            new TimeSpan(0,4,0),
            new TimeSpan(0,5,0),
            new TimeSpan(0,10,0),
            new TimeSpan(0,15,0),
            new TimeSpan(0,20,0),
            new TimeSpan(0,30,0),
            new TimeSpan(0,45,0),
            new TimeSpan(1,0,0),
            new TimeSpan(0,0,0)        
        };

        private void trackAutoShutoffTime_ValueChanged(object sender, EventArgs e)
        {
            // Trackbar range is 0..Count-1 after Init, so Value is always a valid index.
            _chassis.AutoshutoffTimeout = _autoShutoffList[_trackAutoShutoffTime.Value];

            lblAutoShutoffTime.Text = TimeSpanShortString(_autoShutoffList[_trackAutoShutoffTime.Value]);
        }

        #endregion

        #region Backlight Shutoff
        /// <summary>
        /// Backlight presets: the first entry (-1 s) is shown as "Always Off" and the last (0) as
        /// "Always On"; FindBestMatchIndex only reaches these through the default index or an exact
        /// zero.
        /// </summary>
        static private List<TimeSpan> _backlightShutoffList = new List<TimeSpan>() {
            new TimeSpan(0,0,-1),
            new TimeSpan(0,0,5),
            new TimeSpan(0,0,10),
            new TimeSpan(0,0,15),
            new TimeSpan(0,0,20),
            new TimeSpan(0,0,30),
            new TimeSpan(0,0,45),
            new TimeSpan(0,1,0),
            new TimeSpan(0,1,30),
            new TimeSpan(0,2,0),
            new TimeSpan(0,3,0),
            new TimeSpan(0,4,0),
            new TimeSpan(0,5,0),
            new TimeSpan(0,10,0),
            new TimeSpan(0,0,0)        
        };

        private void trackBacklightShutoffTime_ValueChanged(object sender, EventArgs e)
        {
            _chassis.BacklightTimeout = _backlightShutoffList[_trackBacklightShutoffTime.Value];

            lblBacklightShutoffTime.Text = TimeSpanShortString(_backlightShutoffList[_trackBacklightShutoffTime.Value]);
        }
        #endregion

        /// <summary>
        /// Logging interval presets from 100 ms to 1 hour; the trackbar position one past the last
        /// entry selects a custom interval.
        /// </summary>
        static private List<TimeSpan> _loggingIntervalList = new List<TimeSpan>() {
            new TimeSpan(0,0,0,0,100),
            new TimeSpan(0,0,0,0,200),
            new TimeSpan(0,0,0,0,500),
            new TimeSpan(0,0,1),
            new TimeSpan(0,0,2),
            new TimeSpan(0,0,3),
            new TimeSpan(0,0,4),
            new TimeSpan(0,0,5),
            new TimeSpan(0,0,6),
            new TimeSpan(0,0,10),
            new TimeSpan(0,0,12),
            new TimeSpan(0,0,15),
            new TimeSpan(0,0,20),
            new TimeSpan(0,0,30),
            new TimeSpan(0,1,0),
            new TimeSpan(0,2,0),
            new TimeSpan(0,3,0),
            new TimeSpan(0,4,0),
            new TimeSpan(0,5,0),
            new TimeSpan(0,6,0),
            new TimeSpan(0,10,0),
            new TimeSpan(0,12,0),
            new TimeSpan(0,15,0),
            new TimeSpan(0,20,0),
            new TimeSpan(0,30,0),
            new TimeSpan(0,45,0),
            new TimeSpan(1,0,0)
        };

        private void _trackLoggingInterval_ValueChanged(object sender, EventArgs e)
        {
            // Preset positions write the preset directly and lock the custom box, whose Validating
            // and Validated handlers then do nothing.
            if (_trackLoggingInterval.Value < _trackLoggingInterval.Maximum)
            {
                _chassis.LoggingInterval = _loggingIntervalList[_trackLoggingInterval.Value];
                // Shown as a rate, e.g. index 0 (100 ms) reads "10 per second".
                _lblLoggingInterval.Text = TimeSpanShortString(_loggingIntervalList[_trackLoggingInterval.Value], true);

                _tbLoggingInterval.Enabled = false;
                _lblCustomIntervalFormat.Enabled = false;
            }
            else
            {
                // Keeps the chassis value within the 1 s to 1 hour range that the custom box
                // accepts.
                if (_chassis.LoggingInterval.TotalSeconds > 3600)
                {
                    _chassis.LoggingInterval = new TimeSpan(1, 0, 0);
                }
                _tbLoggingInterval.Enabled = true;
                _lblCustomIntervalFormat.Enabled = true;
                _lblCustomIntervalFormat.Enabled = true;
                _lblLoggingInterval.Text = Resources.Custom;
                // Validates the custom box at once so its current text is checked and, if valid,
                // stored on the chassis.
                _validateForm();
            }

            // Recording time depends on the logging interval, so it is recomputed for both preset
            // and custom choices.
            UpdateRecordingTime();
        }

        private void _lblSerialNumber_DoubleClick(object sender, EventArgs e)
        {
        }

        #region Serial Number
        private void _tbSerialNumber_Leave(object sender, EventArgs e)
        {
        }

        private void _tbSerialNumber_TextChanged(object sender, EventArgs e)
        {
        }

        private void _tbSerialNumber_Validated(object sender, EventArgs e)
        {
        }

        private void _tbSerialNumber_Validating(object sender, CancelEventArgs e)
        {
        }
        #endregion
        #region Admin Password

        private void _btnChangeAdminPassword_Click(object sender, EventArgs e)
        {
            // The admin password is passed as both the current and starting value of the dialog.
            ChangePassword dlg = new ChangePassword(_chassis.SerialNumber, _chassis.AdminPassword, _chassis.AdminPassword);
            dlg.Text = "Change Admin Password";

            dlg._lblMessage.Text = "Setting a password on PeldeLia will prevent unauthorized users from making any changes to the configuration of the chassis, including userspans, units, and messages.";
            dlg._lblWarning.Text = "WARNING: Do not lose your password, as it can only be removed by contacting the factory.";
            dlg.Owner = this;
            DialogResult dialogResult = dlg.ShowDialog();
            // Ignore is accepted as well as OK; in both cases the dialog's password is stored and
            // the reset flag is set on the chassis.
            if ((DialogResult.OK == dialogResult) || (DialogResult.Ignore == dialogResult))
            {
                _chassis.AdminPassword = (uint)dlg.Password;
                _chassis.IsAdminPasswordReset = true;
            }

            dlg.Dispose();

            // Icon and caption are refreshed from the chassis whether or not the dialog was
            // confirmed.
            _pbAdminPassword.Image = (_chassis.AdminPassword == 0 ? Resources.CC_GUI_unlock : Resources.CC_GUI_lock);
            _btnChangeAdminPassword.Text = (_chassis.AdminPassword != 0 ? Resources.ChangePassword : Resources.SetPassword);
       }
        private void _btnChangeLockoutPassword_Click(object sender, EventArgs e)
        {
            // Passes 0 where the admin dialog passes the admin password, and hides the
            // forgot-password button; only OK stores the result.
            ChangePassword dlg = new ChangePassword(_chassis.SerialNumber, 0, _chassis.ScreenLockPassword);
            dlg._btnForgotPassword.Visible = false;
            dlg.Text = "Change Screen Lock Password";
            dlg._lblMessage.Text = "Setting a screen lock on the nVision will prevent unauthorized users from making any changes to the chassis, including start/stop recording, units, and zeroing a pressure module.";
            dlg._lblWarning.Text = "WARNING: Do not lose your password, as it can only be removed from PeldeLia.";
            dlg.Owner = this;
            if (DialogResult.OK == dlg.ShowDialog())
            {
                _chassis.ScreenLockPassword = (uint)dlg.Password;
            }

            dlg.Dispose();

            _pbScreenLockPassword.Image = (_chassis.ScreenLockPassword == 0 ? Resources.CC_GUI_unlock : Resources.CC_GUI_lock);
            _btnChangeLockoutPassword.Text = (_chassis.ScreenLockPassword != 0 ? Resources.ChangePassword : Resources.SetPassword);
        }

        private void _btnGenUnlock_Click(object sender, EventArgs e)
        {
        }
        #endregion

        #region Message Store
        private void _tbMessageStore_Validated(object sender, EventArgs e)
        {
            int selectionStart = _tbMessageStore.SelectionStart;
            // Trimming may shorten the text, so the caret position is saved before and restored
            // after.
            _tbMessageStore.Text = _tbMessageStore.Text.Trim();
            _tbMessageStore.SelectionStart = selectionStart;
            // The trimmed text is stored with its line breaks as typed; only the length checks
            // collapse CRLF to one character.
            _chassis.MessageStore = _tbMessageStore.Text;
        }

        private void _tbMessageStore_Validating(object sender, CancelEventArgs e)
        {
            string messageText = _tbMessageStore.Text.Trim().Replace("\r\n", "\n");

            // Length 33 or more equals the TextChanged limit of more than 32 after trimming and
            // counting CRLF as one character.
            if (messageText.Length >= 33)
            {
                TalviTro.Show("Message Store must be 32 characters or less");
                e.Cancel = true;
            }
        }

        private void _tbMessageStore_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Captures the text before this key is applied, which TextChanged restores if the edit
            // overflows.
            _messageStorePrevText = _tbMessageStore.Text;
            string[] splitText = _tbMessageStore.Text.Trim().Replace("\r\n", "\n").Split('\n');
            // Enter is swallowed once the text already holds two lines, which keeps the message to
            // at most two lines; e.g. "AB" then Enter then "CD" blocks a further Enter.
            if (e.KeyChar == '\r' && splitText.Length == 2)
            {
                e.Handled = true;
            }
        }
        private void _tbMessageStore_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                // Ctrl+A selects the whole message.
                _tbMessageStore.SelectAll();
            }
        }

        private void _tbMessageStore_TextChanged(object sender, EventArgs e)
        {
            // Stopping first means every edit restarts the full two-second delay.
            _timerValidate.Stop();
            int selectionStart = _tbMessageStore.SelectionStart;
            // Example: 33 characters after trimming reverts to the text saved by the last KeyPress
            // and keeps the caret where it was.
            if (_tbMessageStore.Text.Trim().Replace("\r\n", "\n").Length > 32)
            {
                TalviTro.Show("Message Store must be 32 characters or less");
                _tbMessageStore.Text = _messageStorePrevText;
                _tbMessageStore.SelectionStart = selectionStart;
                _tbMessageStore.Focus();
            }

            // The delayed validation starts only when Modified reports an edit to the text.
            _timerValidate.Enabled = _tbMessageStore.Modified;
        }
        #endregion

        #region Manual Logging Interval

        private void _tbLoggingInterval_TextChanged(object sender, EventArgs e)
        {
            _timerValidate.Stop();
            // Re-arms the delay only in custom mode, when the box is enabled.
            _timerValidate.Enabled = _tbLoggingInterval.Enabled;
        }

        private void _tbLoggingInterval_Validated(object sender, EventArgs e)
        {
            TimeSpan timeSpan;
            // Stores the parsed value without a range check; Validating has already cancelled
            // focus changes for out-of-range text.
            if (_tbLoggingInterval.Enabled && ConvertLoggingInterval(_tbLoggingInterval.Text, out timeSpan))
            {
                _chassis.LoggingInterval = timeSpan;
                UpdateRecordingTime();
            }
        }


        private void _tbLoggingInterval_Validating(object sender, CancelEventArgs e)
        {
            if (_tbLoggingInterval.Enabled)
            {
                // Stops the pending timer so validation does not run a second time for the same
                // text.
                _timerValidate.Enabled = false;
                try
                {
                    TimeSpan timeSpan;

                    if (!ConvertLoggingInterval(_tbLoggingInterval.Text, out timeSpan))
                    {
                        throw new FormatException();
                    }

                    // Accepts 1 s to 3600 s inclusive, e.g. "60:00" passes and "60:01" or "00:00"
                    // fails.
                    if (timeSpan.TotalSeconds < 1 || timeSpan.TotalSeconds > 3600)
                    {
                        throw new FormatException();
                    }
                }
                catch (FormatException)
                {
                    e.Cancel = true;
                    // Cancelling keeps focus in the box and the text is selected for retyping.
                    TalviTro.Show("Please enter a valid custom logging interval between 1 second and 1 hour", "Custom Logging Interval", MessageBoxButtons.OK);
                    _tbLoggingInterval.SelectAll();
                    _tbLoggingInterval.Focus();
                }
            }
        }

        private bool ConvertLoggingInterval(string strTimespan, out TimeSpan result)
        {
            bool success = false;
            // Takes the first digits:digits pair found anywhere in the string; seconds may exceed
            // 59, so "00:90" becomes 90 s through TimeSpan's normalisation, and "02:30" becomes
            // 150 s.
            Match match = Regex.Match(strTimespan, @"(\d+):(\d+)");
            result = new TimeSpan();
            try
            {
                // With no match the group values are empty, so Convert throws FormatException;
                // overly long digit runs throw OverflowException; both end in false.
                int minutes = Convert.ToInt32(match.Groups[1].Value);
                int seconds = Convert.ToInt32(match.Groups[2].Value);

                result = new TimeSpan(0, minutes, seconds);

                success = true;
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        #endregion

        #region Available Firmware Notification
        public override void AvailableFirmwareChanged()
        {
            // The label is shown only when the firmware manager reports an update for this product
            // ID and firmware major/minor version.
            _lblFirmwareUpdate.Visible = _firmwareManager.UpdateAvailable(_chassis.ProductID, this._chassis.FirmwareVersionMajor, this._chassis.FirmwareVersionMinor);
        }
        #endregion

        #region Application Settings Notification

        public override void ApplicationSettingsChanged()
        {
            // Settings changes can alter what counts as available firmware, so the check is
            // repeated.
            AvailableFirmwareChanged();
        }

        #endregion

        private void _btnEditAvailableScreens_Click(object sender, EventArgs e)
        { 
            ConfigScreensForm dlg = new ConfigScreensForm(_chassis);
            dlg.Owner = this;
            DialogResult dialogResult = dlg.ShowDialog();
            // Enabled screens and order are written only on OK, then the count label and recording
            // time are refreshed because both depend on the enabled screens.
            if (DialogResult.OK == dialogResult)
            {
                _chassis.ScreensEnabled = dlg.EnabledScreens;
                _chassis.ScreenOrder = dlg.ScreenOrder;
                _lblScreenEnabled.Text = string.Format(Resources.ScreensEnabledOfAvailable, (_chassis.ScreensEnabled.Count).ToString(), (_chassis.AvailableScreenList.Count).ToString());
                UpdateRecordingTime();
            }

            dlg.Dispose();
        }

        private void _ckShowScreenNumber_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Any exception from the chassis is ignored, leaving the checkbox as ticked.
                _chassis.ShowScreenNumber = _ckShowScreenNumber.Checked;
            }
            catch {}
        }

        private void UpdateRecordingTime()
        {
            // Uses the enabled screens and the current logging interval; an empty result falls
            // back to the unknown-maximum text.
            string recordingTimeString = _chassis.CalculateRecordingTime(_chassis.ScreensEnabled, Resources.RecordingTime, Resources.RecordingNotAvailable);
            if (recordingTimeString == string.Empty)
            {
                recordingTimeString = Resources.DataPointsMaxUnknown;
            }
            this._lblRecordingTime.Text = recordingTimeString;
        }

        private void _btnEditPredefinedRunTags_Click(object sender, EventArgs e)
        {
            EditRunTags dlg = new EditRunTags();
            dlg.Owner = this;

            // Copies the chassis tags by index into the dialog's array, which must be at least as
            // long as the chassis array.
            for (int i = 0; i < _chassis.RunTags.Length; i++)
            {
                dlg.RunTags[i] = _chassis.RunTags[i];
            }

            if (DialogResult.OK == dlg.ShowDialog())
            {
                // On OK the dialog's array replaces the chassis tags; on cancel the chassis is
                // untouched.
                _chassis.RunTags = dlg.RunTags;
            }

            dlg.Dispose();
        }

        private void _ckEnableRunTags_CheckedChanged(object sender, EventArgs e)
        {
            // Writes only while the checkbox is enabled; the predefined checkbox then follows the
            // chassis value, not the checkbox.
            if (_ckEnableRunTags.Enabled)
            {
                _chassis.RunTagsEnabled = _ckEnableRunTags.Checked;
            }
            if (_chassis.RunTagsEnabled)
            {
                _ckPredefinedRunTags.Enabled = true;
                _ckPredefinedRunTags.Checked = _chassis.RunTagListEnabled;
            }
            else
            {
                _ckPredefinedRunTags.Enabled = false;
                // Unchecking here raises _ckPredefinedRunTags_CheckedChanged, which disables the
                // edit button.
                _ckPredefinedRunTags.Checked = false;
            }
        }

        private void _ckPredefinedRunTags_CheckedChanged(object sender, EventArgs e)
        {
            // Disabled means run tags are off or unsupported, so the chassis flag is left alone,
            // but the edit button still tracks the check state.
            if (_ckPredefinedRunTags.Enabled)
            {
                _chassis.RunTagListEnabled = _ckPredefinedRunTags.Checked;
            }
            _btnEditPredefinedRunTags.Enabled = _ckPredefinedRunTags.Checked;
        }

        private void _ckShowMessageStoreAtStartup_CheckedChanged(object sender, EventArgs e)
        {
            // Writes only while enabled, so Init's unsupported branch can uncheck it without
            // touching the chassis.
            if (_ckShowMessageStoreAtStartup.Enabled)
            {
                _chassis.ShowCustomStartupScreen = _ckShowMessageStoreAtStartup.Checked;
            }
        }

        private void _btnWatchComm_Click(object sender, EventArgs e)
        {
            // Opens a non-modal monitor on the chassis communication object; the form does not
            // keep a reference to it.
            CommSnifferWindow wnd = new CommSnifferWindow(_chassis.Comm);
            wnd.Show();
        }
    }
}
