using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules;
using Xunit;

namespace PeldeLia.Tests.Config
{
    /// <summary>
    /// The value ranges the calibration dialogs accept. The dialogs' constructors stop in
    /// InitializeComponent (Mono's WinForms cannot read their layout resources), after the limits
    /// and the controls have been set, so the checks run on such a half-made dialog.
    /// </summary>
    public class CalibrationRangeTests
    {
        private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

        private static T Dialog<T>(object module) where T : Form
        {
            PeldeLia.Tests.Viewer.XDisplay.Ensure();
            // Making the object first and running the constructor on it afterwards keeps the
            // half-made dialog after InitializeComponent throws. A plain `new` would lose it.
            T dialog = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            try
            {
                // The first public constructor is taken to be the one that takes the module.
                typeof(T).GetConstructors()[0].Invoke(dialog, new[] { module });
            }
            catch (TargetInvocationException)
            {
            }
            // The form's finalizer is kept from running on an object whose construction never
            // finished.
            GC.SuppressFinalize(dialog);
            return dialog;
        }

        /// <summary>
        /// Runs the dialog's own check on a value; true when it is accepted. A refusal shows a
        /// message box, which centres itself on the WPF main window, and WPF is not on this runtime.
        /// </summary>
        private static bool Accepts(Func<object> check)
        {
            try
            {
                object result = check();
                // The MA20 checks return bool. The text-box handlers report through
                // CancelEventArgs.Cancel.
                return result is bool accepted ? accepted : !((CancelEventArgs)result).Cancel;
            }
            catch (TargetInvocationException e) when (e.InnerException is FileNotFoundException && e.InnerException.Message.Contains("PresentationFramework"))
            {
                // A message box is only shown on refusal, so this failure means the value was
                // refused.
                return false;
            }
        }

        private static bool Validates(Form dialog, string box, string text)
        {
            TextBox textBox = (TextBox)dialog.GetType().GetField(box, Instance).GetValue(dialog);
            textBox.Text = text;
            // The dialog's own handler reads the value as typed. A fresh CancelEventArgs per call
            // keeps one case's Cancel from leaking into the next.
            textBox.CausesValidation = true;
            CancelEventArgs args = new CancelEventArgs();
            return Accepts(() =>
            {
                dialog.GetType().GetMethod(box + "_Validating", Instance).Invoke(dialog, new object[] { textBox, args });
                return args;
            });
        }

        private static ChassisnVision Chassis()
        {
            CommBase comm = null;
            return new ChassisnVision(ref comm, ChassisBase.ChassisState.Operational);
        }

        /// <summary>
        /// Userspan 0.95..1.05; the offset is limited to +-1 psig, shown in the display unit
        /// (kPa here) at the module's precision for it.
        /// </summary>
        [Theory]
        [InlineData("_tbUserspan", "0.95", true)]
        [InlineData("_tbUserspan", "1.05", true)]
        [InlineData("_tbUserspan", "0.949", false)]
        [InlineData("_tbUserspan", "1.051", false)]
        [InlineData("_tbUserspan", "one", false)]
        [InlineData("_tbOffset", "6.8948", true)]
        [InlineData("_tbOffset", "-6.8948", true)]
        [InlineData("_tbOffset", "6.8949", false)]
        [InlineData("_tbOffset", "-6.8949", false)]
        public void Pressure_calibration_keeps_userspan_and_offset_in_range(string box, string text, bool accepted)
        {
            ModulePressure module = new ModulePressure(1, Chassis());
            typeof(ModuleBase).GetProperty("_Model").SetValue(module, "30PSI");
            EditPressureCalData dialog = Dialog<EditPressureCalData>(module);
            // This is set after the constructor, because the constructor stops before the display
            // unit is chosen.
            typeof(EditPressureCalData).GetField("_offsetDisplayUnit", Instance).SetValue(dialog, new Unit(Unit.Units.kPa));

            Assert.Equal(accepted, Validates(dialog, box, text));
        }

        [Theory]
        [InlineData("_tbUserspan", "0.95", true)]
        [InlineData("_tbUserspan", "1.05", true)]
        [InlineData("_tbUserspan", "0.949", false)]
        [InlineData("_tbUserspan", "1.051", false)]
        [InlineData("_tbRRef", "495", true)]
        [InlineData("_tbRRef", "505", true)]
        [InlineData("_tbRRef", "494.99", false)]
        [InlineData("_tbRRef", "505.01", false)]
        [InlineData("_tbRRef", "", false)]
        public void RTD_calibration_keeps_userspan_and_reference_resistor_in_range(string box, string text, bool accepted)
        {
            EditRTDCalData dialog = Dialog<EditRTDCalData>(new ModuleRTD100(1, Chassis()));

            Assert.Equal(accepted, Validates(dialog, box, text));
        }

        [Theory]
        [InlineData("ValidateUserspan", "0.95", true)]
        [InlineData("ValidateUserspan", "1.05", true)]
        [InlineData("ValidateUserspan", "0.949", false)]
        [InlineData("ValidateUserspan", "1.051", false)]
        [InlineData("ValidateOffset", "-1", true)]
        [InlineData("ValidateOffset", "1", true)]
        [InlineData("ValidateOffset", "-1.001", false)]
        [InlineData("ValidateOffset", "1.001", false)]
        [InlineData("ValidateOffset", "x", false)]
        public void MA20_calibration_keeps_userspan_and_offset_in_range(string check, string text, bool accepted)
        {
            EditMA20CalData dialog = Dialog<EditMA20CalData>(new ModuleMA20(1, Chassis()));

            // The second argument is the out value. Null is enough, because only acceptance is
            // checked.
            Assert.Equal(accepted, Accepts(() => typeof(EditMA20CalData).GetMethod(check, Instance).Invoke(dialog, new object[] { text, null })));
        }
    }
}
