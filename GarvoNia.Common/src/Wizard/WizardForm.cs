using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GarvoNia.Common.Wizard;

namespace GarvoNia.LanroVio.Wizard
{
    /// <summary>
    /// Dialog that hosts WizardSteps one at a time with Back, Next, Finish and Cancel. The steps
    /// share the Properties table. Next validates the current step and moves to the next step
    /// that wants to be shown; Finish, offered on a finish step, closes the dialog with OK.
    /// </summary>
    public class WizardForm : Form
    {
        private readonly List<WizardStep> _steps = new List<WizardStep>();
        private readonly Hashtable _properties = new Hashtable();
        private readonly Panel _stepPanel;
        private readonly Button _btnBack;
        private readonly Button _btnNext;
        private readonly Button _btnFinish;
        private readonly Button _btnCancel;
        private int _current = -1;

        public WizardForm()
        {
            _stepPanel = new Panel { Dock = DockStyle.Fill };
            _btnBack = new Button { Text = "< Back", Width = 80 };
            _btnNext = new Button { Text = "Next >", Width = 80 };
            _btnFinish = new Button { Text = "Finish", Width = 80 };
            _btnCancel = new Button { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 36,
                Padding = new Padding(4),
            };
            buttons.Controls.Add(_btnCancel);
            buttons.Controls.Add(_btnFinish);
            buttons.Controls.Add(_btnNext);
            buttons.Controls.Add(_btnBack);

            _btnBack.Click += (s, e) => MoveTo(PreviousShown(_current));
            _btnNext.Click += (s, e) => Next();
            _btnFinish.Click += (s, e) => Finish();

            this.Controls.Add(_stepPanel);
            this.Controls.Add(buttons);
            this.CancelButton = _btnCancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(480, 300);
            Application.Idle += Application_Idle;
        }

        /// <summary>
        /// Values the steps hand to each other and to the caller.
        /// </summary>
        public Hashtable Properties
        {
            get { return _properties; }
        }

        public void AddStep(WizardStep step)
        {
            step.TopLevel = false;
            step.Dock = DockStyle.Fill;
            step.Visible = false;
            _stepPanel.Controls.Add(step);
            _steps.Add(step);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            MoveTo(NextShown(-1));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Application.Idle -= Application_Idle;
            base.OnFormClosed(e);
        }

        private WizardStep CurrentStep
        {
            get { return (_current >= 0 && _current < _steps.Count) ? _steps[_current] : null; }
        }

        private int NextShown(int from)
        {
            for (int i = from + 1; i < _steps.Count; i++)
            {
                if (_steps[i].ShowStep)
                {
                    return i;
                }
            }
            return -1;
        }

        private int PreviousShown(int from)
        {
            for (int i = from - 1; i >= 0; i--)
            {
                if (_steps[i].ShowStep)
                {
                    return i;
                }
            }
            return -1;
        }

        private void MoveTo(int index)
        {
            if (index < 0)
            {
                return;
            }
            WizardStep previous = CurrentStep;
            _current = index;
            WizardStep step = CurrentStep;
            step.StepInitialize();
            if (previous != null && previous != step)
            {
                previous.Visible = false;
            }
            step.Visible = true;
            UpdateButtons();
        }

        /// <summary>
        /// Runs the current step's validation; false when the step cancels.
        /// </summary>
        private bool ValidateStep()
        {
            CancelEventArgs args = new CancelEventArgs();
            CurrentStep.StepValidating(args);
            if (args.Cancel)
            {
                return false;
            }
            CurrentStep.StepValidated();
            return true;
        }

        private void Next()
        {
            int next = NextShown(_current);
            if (next >= 0 && ValidateStep())
            {
                MoveTo(next);
            }
        }

        private void Finish()
        {
            if (ValidateStep())
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void UpdateButtons()
        {
            WizardStep step = CurrentStep;
            if (step == null)
            {
                return;
            }
            this.Text = step.Text;
            _btnBack.Enabled = PreviousShown(_current) >= 0;
            _btnNext.Enabled = !step.IsFinishStep && NextShown(_current) >= 0;
            _btnFinish.Enabled = step.IsFinishStep && step.IsFinishEnabled;
        }

        private void Application_Idle(object sender, EventArgs e)
        {
            // A step may change its title or finish state while it is shown.
            UpdateButtons();
        }
    }
}
