using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens;
using GarvoNia.PeldeLia.nVisionConfig.Properties;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis
{
    /// <summary>
    /// Chooses which of the chassis' available screens are enabled and in which order they are
    /// shown. After OK the caller reads EnabledScreens and ScreenOrder.
    /// </summary>
    public class ConfigScreensForm : Form
    {
        private ChassisnVision _chassis;
        private System.ComponentModel.IContainer components;
        private nVisionScreenListView _listScreens;
        private Button _btnMoveUp;
        private Button _btnMoveDown;
        private Button _btnRestoreDefaults;
        private Button _btnOK;
        private Button _btnCancel;

        public ConfigScreensForm(ChassisnVision chassis)
        {
            _chassis = chassis;
            InitializeComponent();

            // The saved order comes first, then any available screen it does not name.
            List<ChassisnVision.ScreenID> order = new List<ChassisnVision.ScreenID>(_chassis.ScreenOrder ?? new List<ChassisnVision.ScreenID>(_chassis.DefaultScreenListOrder));
            foreach (ChassisnVision.ScreenID id in _chassis.AvailableScreenList)
            {
                // Skipping screens already listed keeps every screen in the list once, even if it
                // is both saved and available.
                if (!order.Contains(id))
                {
                    order.Add(id);
                }
            }
            // With no saved selection every screen starts unchecked.
            List<ChassisnVision.ScreenID> enabled = _chassis.ScreensEnabled ?? new List<ChassisnVision.ScreenID>();
            FillList(order, enabled);
        }

        /// <summary>
        /// The enabled screens, in list order.
        /// </summary>
        public List<ChassisnVision.ScreenID> EnabledScreens
        {
            get
            {
                List<ChassisnVision.ScreenID> screens = new List<ChassisnVision.ScreenID>();
                foreach (nVisionScreenListItem item in _listScreens.Items)
                {
                    if (item.Checked)
                    {
                        screens.Add(item.ScreenID);
                    }
                }
                return screens;
            }
        }

        /// <summary>
        /// Every listed screen, in list order.
        /// </summary>
        public List<ChassisnVision.ScreenID> ScreenOrder
        {
            get
            {
                List<ChassisnVision.ScreenID> screens = new List<ChassisnVision.ScreenID>();
                foreach (nVisionScreenListItem item in _listScreens.Items)
                {
                    screens.Add(item.ScreenID);
                }
                return screens;
            }
        }

        /// <summary>
        /// Lists the available screens of the given order, checked when they are in enabled.
        /// </summary>
        private void FillList(IEnumerable<ChassisnVision.ScreenID> order, ICollection<ChassisnVision.ScreenID> enabled)
        {
            _listScreens.Clear();
            foreach (ChassisnVision.ScreenID id in order)
            {
                // Saved or default entries that are no longer available are dropped here.
                if (_chassis.AvailableScreenList.Contains(id))
                {
                    _listScreens.Add(new nVisionScreenListItem(id, ChassisnVision.GetScreenName(id), _chassis.GetScreenImage(id), enabled.Contains(id)));
                }
            }
            // Numbering is refreshed after every fill, check change and move.
            _listScreens.SetScreenNumbers();
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            nVisionScreenListItem item = _listScreens.SelectedItem;
            // Parent is tested first because CanMoveUp and CanMoveDown read Parent.Controls
            // without a null check.
            _btnMoveUp.Enabled = item != null && item.Parent != null && item.CanMoveUp;
            _btnMoveDown.Enabled = item != null && item.Parent != null && item.CanMoveDown;
        }

        private void _listScreens_SelectedItemChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        private void _listScreens_CheckStateChanged(object sender, EventArgs e)
        {
            _listScreens.SetScreenNumbers();
        }

        private void _btnMoveUp_Click(object sender, EventArgs e)
        {
            nVisionScreenListItem item = _listScreens.SelectedItem;
            if (item != null && item.Parent != null && item.CanMoveUp)
            {
                item.MoveUp();
                _listScreens.SetScreenNumbers();
            }
            // Runs even when nothing moved, so an item that reaches the top or bottom disables its
            // button.
            UpdateButtons();
        }

        private void _btnMoveDown_Click(object sender, EventArgs e)
        {
            nVisionScreenListItem item = _listScreens.SelectedItem;
            if (item != null && item.Parent != null && item.CanMoveDown)
            {
                item.MoveDown();
                _listScreens.SetScreenNumbers();
            }
            UpdateButtons();
        }

        /// <summary>
        /// Puts back the default order with every screen enabled.
        /// </summary>
        private void _btnRestoreDefaults_Click(object sender, EventArgs e)
        {
            if (DialogResult.Yes == TalviTro.Show(Resources.StrResetDefaultsMsg, Resources.StrRestoreDefaults, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
            {
                // Unlike the constructor, available screens missing from DefaultScreenListOrder
                // are not appended. Items are filled unchecked and CheckAllItems then checks them
                // all.
                FillList(_chassis.DefaultScreenListOrder, new List<ChassisnVision.ScreenID>());
                _listScreens.CheckAllItems();
                _listScreens.SetScreenNumbers();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// OK and Cancel close the dialog only through their DialogResult settings. Neither has a
        /// click handler.
        /// </summary>
        private void InitializeComponent()
        {
            this._listScreens = new GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis.ConfigScreens.nVisionScreenListView();
            this._btnMoveUp = new System.Windows.Forms.Button();
            this._btnMoveDown = new System.Windows.Forms.Button();
            this._btnRestoreDefaults = new System.Windows.Forms.Button();
            this._btnOK = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _listScreens
            // 
            this._listScreens.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this._listScreens.Location = new System.Drawing.Point(12, 12);
            this._listScreens.Name = "_listScreens";
            this._listScreens.Size = new System.Drawing.Size(360, 400);
            this._listScreens.TabIndex = 0;
            this._listScreens.SelectedItemChanged += new System.EventHandler(this._listScreens_SelectedItemChanged);
            this._listScreens.CheckStateChanged += new System.EventHandler(this._listScreens_CheckStateChanged);
            // 
            // _btnMoveUp
            // 
            this._btnMoveUp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._btnMoveUp.Image = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.UP_icon;
            this._btnMoveUp.Location = new System.Drawing.Point(380, 12);
            this._btnMoveUp.Name = "_btnMoveUp";
            this._btnMoveUp.Size = new System.Drawing.Size(48, 48);
            this._btnMoveUp.TabIndex = 1;
            this._btnMoveUp.UseVisualStyleBackColor = true;
            this._btnMoveUp.Click += new System.EventHandler(this._btnMoveUp_Click);
            // 
            // _btnMoveDown
            // 
            this._btnMoveDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._btnMoveDown.Image = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.DOWN_icon;
            this._btnMoveDown.Location = new System.Drawing.Point(380, 66);
            this._btnMoveDown.Name = "_btnMoveDown";
            this._btnMoveDown.Size = new System.Drawing.Size(48, 48);
            this._btnMoveDown.TabIndex = 2;
            this._btnMoveDown.UseVisualStyleBackColor = true;
            this._btnMoveDown.Click += new System.EventHandler(this._btnMoveDown_Click);
            // 
            // _btnRestoreDefaults
            // 
            this._btnRestoreDefaults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._btnRestoreDefaults.AutoSize = true;
            this._btnRestoreDefaults.Location = new System.Drawing.Point(12, 424);
            this._btnRestoreDefaults.Name = "_btnRestoreDefaults";
            this._btnRestoreDefaults.Size = new System.Drawing.Size(110, 23);
            this._btnRestoreDefaults.TabIndex = 3;
            this._btnRestoreDefaults.Text = global::GarvoNia.PeldeLia.nVisionConfig.Properties.Resources.StrRestoreDefaults;
            this._btnRestoreDefaults.UseVisualStyleBackColor = true;
            this._btnRestoreDefaults.Click += new System.EventHandler(this._btnRestoreDefaults_Click);
            // 
            // _btnOK
            // 
            this._btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._btnOK.Location = new System.Drawing.Point(272, 424);
            this._btnOK.Name = "_btnOK";
            this._btnOK.Size = new System.Drawing.Size(75, 23);
            this._btnOK.TabIndex = 4;
            this._btnOK.Text = "OK";
            this._btnOK.UseVisualStyleBackColor = true;
            // 
            // _btnCancel
            // 
            this._btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Location = new System.Drawing.Point(353, 424);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(75, 23);
            this._btnCancel.TabIndex = 5;
            this._btnCancel.Text = "Cancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            // 
            // ConfigScreensForm
            // 
            this.AcceptButton = this._btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(440, 459);
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this._btnRestoreDefaults);
            this.Controls.Add(this._btnMoveDown);
            this.Controls.Add(this._btnMoveUp);
            this.Controls.Add(this._listScreens);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 300);
            this.Name = "ConfigScreensForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Screens";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
