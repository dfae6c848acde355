using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using GarvoNia.Common.Wizard;
using GarvoNia.LanroVio.Wizard;
using PeldeLia.Tests.Viewer;
using Xunit;

namespace PeldeLia.Tests.Config
{
    /// <summary>
    /// The order in which the calibration wizards' WizardForm walks its steps. The form is not
    /// shown: its Load and the buttons' clicks are raised as showing and clicking would.
    /// </summary>
    public class WizardFormTests
    {
        /// <summary>
        /// Each step logs every call the wizard makes on it, so the test can check their order.
        /// </summary>
        private class Step : WizardStep
        {
            private readonly List<string> _log;
            public bool Shown = true;
            public bool Finishes;
            public bool FinishEnabled;
            public bool Refuses;

            public Step(string name, List<string> log)
            {
                Text = name;
                _log = log;
            }

            public override bool ShowStep => Shown;
            public override bool IsFinishStep => Finishes;
            public override bool IsFinishEnabled => FinishEnabled;
            /// <summary>
            /// The bare name is logged when the step becomes the current one.
            /// </summary>
            public override void StepInitialize() => _log.Add(Text);
            public override void StepValidating(CancelEventArgs e)
            {
                _log.Add(Text + " validating");
                // Cancelling here must keep the wizard on this step.
                e.Cancel = Refuses;
            }
            public override void StepValidated() => _log.Add(Text + " validated");
        }

        private static Button Button(WizardForm wizard, string name)
        {
            return (Button)typeof(WizardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
        }

        private static void Click(WizardForm wizard, string name)
        {
            Button button = Button(wizard, name);
            // A disabled button ignores a real click, so clicking one here counts as a failure.
            Assert.True(button.Enabled, name + " is disabled");
            // OnClick is protected on Control. Invoking it raises Click just as a user's click
            // would, on a form that is never shown.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void Next_validates_and_skips_hidden_steps_Back_returns_and_Finish_waits_for_the_last_step()
        {
            XDisplay.Ensure();
            List<string> log = new List<string>();
            Step first = new Step("first", log);
            Step hidden = new Step("hidden", log) { Shown = false };
            Step last = new Step("last", log) { Finishes = true };
            WizardForm wizard = new WizardForm();
            foreach (Step step in new[] { first, hidden, last })
            {
                wizard.AddStep(step);
            }
            // Raising Load by hand makes the first shown step current.
            typeof(WizardForm).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, new object[] { EventArgs.Empty });

            Assert.Equal("first", wizard.Text);
            Assert.False(Button(wizard, "_btnBack").Enabled);
            Assert.False(Button(wizard, "_btnFinish").Enabled);

            first.Refuses = true;
            Click(wizard, "_btnNext");
            Assert.Equal("first", wizard.Text);

            first.Refuses = false;
            Click(wizard, "_btnNext");
            // The hidden step is passed over, and its StepInitialize is never called.
            Assert.Equal("last", wizard.Text);
            Assert.False(Button(wizard, "_btnNext").Enabled);
            Assert.False(Button(wizard, "_btnFinish").Enabled);

            Click(wizard, "_btnBack");
            Assert.Equal("first", wizard.Text);
            Click(wizard, "_btnNext");

            last.FinishEnabled = true;
            // The wizard re-reads IsFinishEnabled on Application.Idle. No message loop runs here,
            // so the handler is called directly.
            typeof(WizardForm).GetMethod("Application_Idle", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, new object[] { null, EventArgs.Empty });
            Click(wizard, "_btnFinish");

            Assert.Equal(DialogResult.OK, wizard.DialogResult);
            // The refused Next logs only "first validating". Back logs "first" again without
            // validating the last step.
            Assert.Equal(new[]
            {
                "first", "first validating", "first validating", "first validated", "last", "first",
                "first validating", "first validated", "last", "last validating", "last validated"
            }, log);
        }
    }
}
