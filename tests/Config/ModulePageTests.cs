using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules;
using NVisionGauge;
using PeldeLia.Tests.Viewer;
using Xunit;

namespace PeldeLia.Tests.Config
{
    /// <summary>
    /// The RTD100 and MA20 pages (nVisionConfig) on the modules GarvoNia reads from the gauge stand-in's RTD100 and
    /// MA20 set. The pages take their layout from resources Mono's WinForms cannot read: their
    /// constructors stop in InitializeComponent after the controls are made and before their events
    /// are wired, so the tests call the pages' handlers as those events would. They connect to a
    /// stand-in gauge, so the class runs in that gauge's collection, as the viewer's tests do.
    /// </summary>
    [Collection(ViewerRun.Collection)]
    public class ModulePageTests : IDisposable
    {
        private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly Gauge _gauge = new Gauge(0, ModuleSet.RtdMa20);
        private readonly List<ChassisnVision> _chassis = new List<ChassisnVision>();

        public ModulePageTests()
        {
            _gauge.Start();
        }

        public void Dispose()
        {
            foreach (ChassisnVision chassis in _chassis)
            {
                chassis.Disconnect();
            }
            _gauge.Stop();
        }

        private ChassisnVision Connect()
        {
            ChassisnVision chassis = ConfigPluginTests.Connect(_gauge);
            _chassis.Add(chassis);
            return chassis;
        }

        private static T HalfMade<T>(params object[] args) where T : Form
        {
            XDisplay.Ensure();
            T form = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            try
            {
                typeof(T).GetConstructors()[0].Invoke(form, args);
            }
            catch (TargetInvocationException)
            {
            }
            GC.SuppressFinalize(form);
            return form;
        }

        private static TField Field<TField>(object form, string name)
        {
            return (TField)form.GetType().GetField(name, Instance).GetValue(form);
        }

        private static void Raise(object form, string handler, EventArgs args)
        {
            form.GetType().GetMethod(handler, Instance).Invoke(form, new object[] { null, args });
        }

        private static ConfigRTDForm RtdPage(ModuleRTD100 module)
        {
            ConfigRTDForm page = HalfMade<ConfigRTDForm>();
            Assert.True(page.Init(module, new FirmwareManager()));
            return page;
        }

        [Fact]
        public void RTD_page_settings_and_calibration_data_are_written_and_read_back()
        {
            ModuleRTD100 rtd = (ModuleRTD100)Connect().GetModule(ModulenVision.ModulePosition.Lower);
            ConfigRTDForm page = RtdPage(rtd);
            ComboBox wires = Field<ComboBox>(page, "_cbNumWires");
            ComboBox tcr = Field<ComboBox>(page, "_cbTCR");
            Assert.Equal("3 - Wire", wires.SelectedItem.ToString());
            Assert.Equal("Pt100 (385) Euro", tcr.SelectedItem.ToString());

            wires.SelectedIndex = 2;
            Raise(page, "_cbNumWires_SelectedIndexChanged", EventArgs.Empty);
            tcr.SelectedIndex = 1;
            Raise(page, "cbTCR_SelectedValueChanged", EventArgs.Empty);
            Field<TextBox>(page, "_tbIcePoint").Text = "100.25";
            Raise(page, "_tbIcePoint_Validated", EventArgs.Empty);

            // Entries in the calibration dialog; on its OK the page copies them to the module.
            EditRTDCalData dialog = HalfMade<EditRTDCalData>(rtd);
            dialog.CalOn = new DateTime(2026, 5, 2);
            dialog.CalDue = new DateTime(2027, 5, 2);
            Field<TextBox>(dialog, "_tbUserspan").Text = "1.0125";
            Raise(dialog, "_tbUserspan_Validated", EventArgs.Empty);
            rtd.UserSpan = dialog.UserSpan;
            rtd.CalibrationDate = dialog.CalOn;
            rtd.CalibrationDueDate = dialog.CalDue;

            Assert.True(rtd.Chassis.WriteChanges());
            rtd.Chassis.Disconnect();
            _chassis.Clear();

            ModuleRTD100 again = (ModuleRTD100)Connect().GetModule(ModulenVision.ModulePosition.Lower);
            ConfigRTDForm pageAgain = RtdPage(again);
            Assert.Equal("4 - Wire", Field<ComboBox>(pageAgain, "_cbNumWires").SelectedItem.ToString());
            Assert.Equal("Pt100 (3926) US", Field<ComboBox>(pageAgain, "_cbTCR").SelectedItem.ToString());
            Assert.Equal("100.250", Field<TextBox>(pageAgain, "_tbIcePoint").Text);
            Assert.Equal("1.01250", Field<Label>(pageAgain, "_lblUserspan").Text);
            Assert.Equal("05/02/2026", Field<Label>(pageAgain, "_lblCalOn").Text);
            Assert.Equal("05/02/2027", Field<Label>(pageAgain, "_lblCalDue").Text);
        }

        /// <summary>
        /// The switch-test dialog's two timers as they run while it is shown: a reading from the
        /// module, then the dialog's update. It reads the switch connections open, waits for them to
        /// close (shorted here on the stand-in), reads them closed and works out offset and userspan.
        /// </summary>
        [Fact]
        public void MA20_switch_test_calibration_runs_to_its_end_and_its_result_is_written_and_read_back()
        {
            ModuleMA20 ma20 = (ModuleMA20)Connect().GetModule(ModulenVision.ModulePosition.Upper);
            ConfigMA20Form page = HalfMade<ConfigMA20Form>();
            Assert.True(page.Init(ma20, new FirmwareManager()));
            Assert.Contains(new Unit(Unit.Units.csF5), ma20.EnabledUnits);

            SwitchTestCalibrationForm dialog = HalfMade<SwitchTestCalibrationForm>(ma20);
            Raise(dialog, "SwitchTestCalibrationForm_Load", EventArgs.Empty);
            Raise(dialog, "_btnStart_Click", EventArgs.Empty);
            FieldInfo state = typeof(SwitchTestCalibrationForm).GetField("_state", Instance);
            for (int tick = 0; tick < 40 && state.GetValue(dialog).ToString() != "Finished"; tick++)
            {
                if (state.GetValue(dialog).ToString() == "ReadingSwitchClosed")
                {
                    lock (_gauge.SyncRoot)
                    {
                        _gauge.Module(2).SwitchClosed = true;
                    }
                    Thread.Sleep(50);
                }
                Raise(dialog, "_takeReadingTimer_Elapsed", null);
                Raise(dialog, "_timerUpdate_Tick", EventArgs.Empty);
            }
            Raise(dialog, "_timerUpdate_Tick", EventArgs.Empty);
            Assert.True(Field<Button>(dialog, "_btnFinished").Enabled, "calibration refused");
            Assert.Equal(-0.03f, dialog.Offset);
            Assert.InRange(dialog.Userspan, 0.97f, 0.991f);   // 1 / (open 1.05 V ± 0.01 - closed 0.03 V)

            // The page on the dialog's OK.
            ma20.SwitchOffset = dialog.Offset;
            ma20.SwitchUserspan = dialog.Userspan;
            Assert.True(ma20.Chassis.WriteChanges());
            ma20.Chassis.Disconnect();
            _chassis.Clear();

            ModuleMA20 again = (ModuleMA20)Connect().GetModule(ModulenVision.ModulePosition.Upper);
            Assert.Equal(dialog.Offset, again.SwitchOffset);
            Assert.Equal(dialog.Userspan, again.SwitchUserspan);
            Assert.True(again.GetReading(out double closed, out Unit.Units unit));
            Assert.Equal(Unit.Units.VOLT, unit);
            Assert.Equal(0, closed, 3);
        }
    }
}
