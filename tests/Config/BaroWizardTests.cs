using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using GarvoNia.LanroVio.Wizard;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration;
using PeldeLia.Tests.Viewer;
using Xunit;

namespace PeldeLia.Tests.Config
{
    /// <summary>
    /// The BARO calibration wizard as EditPressureCalData hosts it: its steps share the wizard's
    /// Properties. The set-point steps take their layout from resources Mono's WinForms cannot read,
    /// so their data points are put in the Properties as those steps store them (in Torr).
    /// </summary>
    public class BaroWizardTests
    {
        /// <summary>
        /// Torr in one psi. The wizard's points are in Torr, while the module's offset is in PSIG.
        /// </summary>
        private const double TorrPerPsi = 51.714932572;

        private static object Mode(string name)
        {
            // BAROCalMode is a non-public enum nested in the choose step, so it is parsed by name.
            // A renamed member fails here and not at compile time.
            return Enum.Parse(typeof(WizardBAROChooseMethod).GetNestedType("BAROCalMode", BindingFlags.NonPublic), name);
        }

        private static IDictionary DataPoints(params (double setPoint, double applied, double indicated)[] points)
        {
            // The set-point steps store a SortedList<double, SetPoint> keyed by set point. The
            // list must be of that exact closed type so that the wizard's casts succeed.
            Type setPointType = typeof(WizardPressureCalibrationSetPoint).GetNestedType("SetPoint", BindingFlags.NonPublic);
            IDictionary list = (IDictionary)Activator.CreateInstance(typeof(SortedList<,>).MakeGenericType(typeof(double), setPointType));
            foreach (var point in points)
            {
                object setPoint = Activator.CreateInstance(setPointType);
                setPointType.GetField("actual", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(setPoint, point.applied);
                setPointType.GetField("displayed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(setPoint, point.indicated);
                // A repeated set point replaces the earlier entry instead of adding a second one.
                list[point.setPoint] = setPoint;
            }
            return list;
        }

        private static ModuleBARO Baro(float offsetPsig)
        {
            CommBase comm = null;
            // No connection is needed, because only the module's stored calibration values are
            // read.
            ChassisnVision chassis = new ChassisnVision(ref comm, ChassisBase.ChassisState.Operational);
            ModuleBARO baro = new ModuleBARO(3, chassis);
            typeof(ModuleBase).GetProperty("_Model").SetValue(baro, "BARO");
            baro.UserOffset = offsetPsig;
            // A span of 1 leaves the offset as the only correction in the starting state.
            baro.UserSpan = 1f;
            return baro;
        }

        /// <summary>
        /// The Properties are filled before AddStep and StepInitialize, because the finish step
        /// reads them when it initializes. It is the only step added, so no earlier step overwrites
        /// them.
        /// </summary>
        private static WizardForm Finish(ModuleBARO baro, string mode, IDictionary dataPoints, out WizardBAROFinish finish)
        {
            XDisplay.Ensure();
            WizardForm wizard = new WizardForm();
            wizard.Properties["Module"] = baro;
            wizard.Properties["BAROCalMode"] = Mode(mode);
            wizard.Properties["DataPoints"] = dataPoints;
            wizard.Properties["SelectedUnit"] = new Unit(Unit.Units.mmHg);
            finish = new WizardBAROFinish();
            wizard.AddStep(finish);
            finish.StepInitialize();
            return wizard;
        }

        [Fact]
        public void Choosing_a_method_keeps_it_for_the_set_point_steps_and_drops_the_points_of_the_other()
        {
            XDisplay.Ensure();
            WizardForm wizard = new WizardForm();
            IDictionary dataPoints = DataPoints((525.04, 525.0, 524.5));
            wizard.Properties["DataPoints"] = dataPoints;
            WizardBAROChooseMethod choose = new WizardBAROChooseMethod();
            wizard.AddStep(choose);
            RadioButton onePoint = (RadioButton)typeof(WizardBAROChooseMethod).GetField("_rd1PointCal", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(choose);

            // With no mode in the Properties yet, neither method is preselected.
            choose.StepInitialize();
            Assert.False(onePoint.Checked);
            onePoint.Checked = true;
            choose.StepValidated();
            Assert.Equal(Mode("OnePoint"), wizard.Properties["BAROCalMode"]);
            // Choosing a method different from the stored one empties the shared list, so the
            // point from before is gone.
            Assert.Empty(dataPoints);

            // Indexing a fresh list is how a SetPoint instance of the non-public type is obtained.
            dataPoints[750.06] = DataPoints((750.06, 760.0, 759.97))[750.06];
            // Initializing again restores the radio button from the stored mode.
            choose.StepInitialize();
            Assert.True(onePoint.Checked);
            choose.StepValidated();
            // Validating the same mode again keeps the points.
            Assert.Single(dataPoints);
        }

        /// <summary>
        /// The module keeps its offset in PSIG; the wizard adds the error seen in mmHg and hands the
        /// new offset back in PSIG, as EditPressureCalData reads it. Beyond ±0.1 mmHg it refuses.
        /// </summary>
        [Fact]
        public void One_point_calibration_adds_the_error_to_the_module_offset()
        {
            WizardBAROFinish finish;
            // The error is 760.00 − 759.97 = 0.03 mmHg, which is within ±0.1. The new offset is
            // (0.001 × 51.715 + 0.03) / 51.715 ≈ 0.00158 psig.
            WizardForm wizard = Finish(Baro(0.001f), "OnePoint", DataPoints((750.06, 760.00, 759.97)), out finish);

            Assert.True(finish.IsFinishEnabled);
            Assert.Equal((0.001 * TorrPerPsi + 0.03) / TorrPerPsi, (float)wizard.Properties["UserOffset"], 6);

            // An error of 0.20 mmHg is out of range. Finish is disabled and no offset is written.
            wizard = Finish(Baro(0.001f), "OnePoint", DataPoints((750.06, 760.00, 759.80)), out finish);
            Assert.False(finish.IsFinishEnabled);
            Assert.False(wizard.Properties.ContainsKey("UserOffset"));
        }

        [Fact]
        public void Two_point_calibration_fits_userspan_and_offset_through_both_points()
        {
            WizardBAROFinish finish;
            // Span = (825 − 525) / (824.1259 − 524.4256) = 300 / 299.7003 = 1.001. Offset = 525 −
            // 1.001 × 524.4256 ≈ 0.049975 Torr.
            WizardForm wizard = Finish(Baro(0f), "TwoPoint", DataPoints((525.04, 525.0, 524.4256), (825.07, 825.0, 824.1259)), out finish);

            Assert.True(finish.IsFinishEnabled);
            // The key is spelled "Userspan" here and "UserOffset" for the offset. Both must match
            // what the finish step writes.
            Assert.Equal(1.001f, (float)wizard.Properties["Userspan"]);
            Assert.Equal(0.049975 / TorrPerPsi, (float)wizard.Properties["UserOffset"], 6);
        }
    }
}
