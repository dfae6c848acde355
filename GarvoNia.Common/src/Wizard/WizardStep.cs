/*
 * Provides a borderless, taskbar-hidden Form that is hosted inside a WizardForm as one page. Its
 * virtual hooks let a subclass control whether the page is shown, whether it finishes the wizard
 * and how it validates. WizardProps gives each step the host wizard's shared Properties table.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;

namespace GarvoNia.Common.Wizard
{
    public class WizardStep : System.Windows.Forms.Form
    {
        public WizardStep()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
        }

        [Browsable(false)]
        public Hashtable WizardProps
        {
            get
            {
                Hashtable props = null;
                Control c = this.Parent;
                // Walks up the parent chain until a WizardForm is found, so a step that is not
                // inside one gets null.
                while ((c != null) && !(c is GarvoNia.LanroVio.Wizard.WizardForm))
                {
                    c = c.Parent;
                }
                if (c is GarvoNia.LanroVio.Wizard.WizardForm)
                    props = ((GarvoNia.LanroVio.Wizard.WizardForm)c).Properties;
                return props;
            }

        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // WizardStep
            // 
            this.ClientSize = new System.Drawing.Size(285, 105);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WizardStep";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.ParentChanged += new System.EventHandler(this.WizardStep_ParentChanged);
            this.ResumeLayout(false);

        }
        private void WizardStep_ParentChanged(object sender, EventArgs e)
        {
            Control c = this.Parent;
        }

        internal virtual Control DisplayControl
        {
            get { return this; }
        }

        public virtual void StepInitialize()
        {; }

        public virtual bool ShowStep
        {
            get { return true; }
        }

        public virtual bool IsFinishStep
        {
            get { return false; }
        }

        public virtual bool IsFinishEnabled
        {
            // By default Finish is enabled exactly on a finish step; override this to enable it
            // elsewhere.
            get { return IsFinishStep; }
        }

        public virtual void StepValidating(CancelEventArgs e)
        {
        }
        public virtual void StepValidated()
        {
        }
    }
}
