using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis
{
    /// <summary>
    /// Edits the predefined run tags. The caller fills RunTags before ShowDialog and reads it back
    /// after OK.
    /// </summary>
    public class EditRunTags : Form
    {
        private const int kMaxRunTags = 10;
        /// <summary>
        /// Every slot starts null, and Load shows a null slot as an empty box.
        /// </summary>
        private string[] _runTags = new string[kMaxRunTags];
        private System.ComponentModel.IContainer components;
        private TableLayoutPanel _tableRunTags;
        private TextBox[] _tbRunTags = new TextBox[kMaxRunTags];
        private Button _btnOK;
        private Button _btnCancel;

        public EditRunTags()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This returns the live array, so the caller fills its entries in place before ShowDialog.
        /// </summary>
        public string[] RunTags => _runTags;

        private void EditRunTags_Load(object sender, EventArgs e)
        {
            for (int i = 0; i < kMaxRunTags; i++)
            {
                _tbRunTags[i].Text = _runTags[i] ?? string.Empty;
            }
        }

        /// <summary>
        /// The tags of the non-empty boxes, in order, replace RunTags.
        /// </summary>
        private void _btnOK_Click(object sender, EventArgs e)
        {
            List<string> runTags = new List<string>();
            for (int i = 0; i < kMaxRunTags; i++)
            {
                // Blank or whitespace-only boxes are dropped and later tags move up. For example,
                // boxes 1 and 3 filled give a two-element array.
                if (_tbRunTags[i].Text.Trim().Length > 0)
                {
                    runTags.Add(_tbRunTags[i].Text.Trim());
                }
            }
            // Only OK replaces the array, and it may come back shorter than ten or empty. Cancel
            // leaves it as it was.
            _runTags = runTags.ToArray();
            DialogResult = DialogResult.OK;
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
        private void InitializeComponent()
        {
            this._tableRunTags = new System.Windows.Forms.TableLayoutPanel();
            this._btnOK = new System.Windows.Forms.Button();
            this._btnCancel = new System.Windows.Forms.Button();
            this._tableRunTags.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tableRunTags
            // 
            this._tableRunTags.AutoSize = true;
            this._tableRunTags.ColumnCount = 2;
            this._tableRunTags.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this._tableRunTags.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tableRunTags.Location = new System.Drawing.Point(12, 12);
            this._tableRunTags.Name = "_tableRunTags";
            this._tableRunTags.RowCount = kMaxRunTags;
            this._tableRunTags.Size = new System.Drawing.Size(296, 270);
            this._tableRunTags.TabIndex = 0;
            for (int i = 0; i < kMaxRunTags; i++)
            {
                Label label = new System.Windows.Forms.Label();
                label.Anchor = System.Windows.Forms.AnchorStyles.Left;
                label.AutoSize = true;
                label.Text = string.Format("Tag {0}:", i + 1);
                this._tbRunTags[i] = new System.Windows.Forms.TextBox();
                this._tbRunTags[i].Dock = System.Windows.Forms.DockStyle.Fill;
                this._tbRunTags[i].Name = "_tbRunTag" + (i + 1);
                this._tbRunTags[i].TabIndex = i;
                this._tableRunTags.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                this._tableRunTags.Controls.Add(label, 0, i);
                this._tableRunTags.Controls.Add(this._tbRunTags[i], 1, i);
            }
            // 
            // _btnOK
            // 
            this._btnOK.Location = new System.Drawing.Point(152, 294);
            this._btnOK.Name = "_btnOK";
            this._btnOK.Size = new System.Drawing.Size(75, 23);
            this._btnOK.TabIndex = 1;
            this._btnOK.Text = "OK";
            this._btnOK.UseVisualStyleBackColor = true;
            this._btnOK.Click += new System.EventHandler(this._btnOK_Click);
            // 
            // _btnCancel
            // 
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Location = new System.Drawing.Point(233, 294);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(75, 23);
            this._btnCancel.TabIndex = 2;
            this._btnCancel.Text = "Cancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            // 
            // EditRunTags
            // 
            this.AcceptButton = this._btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(320, 329);
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._btnOK);
            this.Controls.Add(this._tableRunTags);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EditRunTags";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Predefined Run Tags";
            this.Load += new System.EventHandler(this.EditRunTags_Load);
            this._tableRunTags.ResumeLayout(false);
            this._tableRunTags.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
