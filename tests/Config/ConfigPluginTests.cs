using System.Reflection;
using System.Runtime.CompilerServices;
using GarvoNia.Chassis;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardBAROCalibration;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Modules.WizardPressureCalibration;
using System.Net;
using System.Resources;
using System.Windows.Forms;
using NVisionGauge;
using PeldeLia.Tests.Viewer;
using Xunit;

namespace PeldeLia.Tests.Config
{
    /// <summary>
    /// Rules of the nVision configuration pages (nVisionConfig). The pages are WinForms forms, which cannot
    /// be shown here, so their non-UI methods are called by reflection; a method that reads no
    /// instance state runs on an instance made without its constructor. One test connects to a
    /// stand-in gauge, so the class runs in that gauge's collection, as the viewer's tests do.
    /// </summary>
    [Collection(ViewerRun.Collection)]
    public class ConfigPluginTests
    {
        private static object CallStatic(Type type, string name, params object[] args)
        {
            MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                args.Select(a => a.GetType()).ToArray(), null);
            return method.Invoke(null, args);
        }

        private static object CallOnBareForm(Type type, string name, object[] args)
        {
            object form = RuntimeHelpers.GetUninitializedObject(type);
            GC.SuppressFinalize(form);
            MethodInfo method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            object result = method.Invoke(form, args);
            return result;
        }

        private static List<TimeSpan> StaticList(string field)
        {
            return (List<TimeSpan>)typeof(ConfigChassisNVForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Each page takes its layout from resources under its own type name (a missing one throws
        /// in the constructor), and the list items its designer code adds must be there.
        /// </summary>
        [Fact]
        public void Page_layouts_are_embedded_under_the_names_the_forms_read()
        {
            Type[] forms =
            {
                typeof(ConfigChassisNVForm), typeof(ChangePassword), typeof(ConfigRTDForm), typeof(ConfigMA20Form),
                typeof(ConfigBrokenModuleForm), typeof(EditPressureCalData), typeof(EditRTDCalData), typeof(EditMA20CalData),
                typeof(SwitchTestCalibrationForm), typeof(WizardBAROStart), typeof(WizardPressureCalibrationStart),
                typeof(WizardPressureCalibrationSetPoint)
            };
            string[] names = typeof(ConfigChassisNVForm).Assembly.GetManifestResourceNames();
            foreach (Type form in forms)
            {
                Assert.Contains(form.FullName + ".resources", names);
            }
            Assert.NotNull(new ResourceManager(typeof(ConfigRTDForm).FullName, typeof(ConfigRTDForm).Assembly).GetString("_cbNumWires.Items2"));
            Assert.NotNull(new ResourceManager(typeof(ConfigMA20Form).FullName, typeof(ConfigMA20Form).Assembly).GetString("_clbEnabledUnits.Items4"));
            Assert.NotNull(new ResourceManager(typeof(WizardPressureCalibrationSetPoint).FullName, typeof(ConfigMA20Form).Assembly).GetString("_cbUnits.Items"));
        }

        [Fact]
        public void ForgotPassword_refuses_a_code_that_is_not_the_factory_unlock_code()
        {
            foreach (string code in new[] { string.Empty, "    ", "abcd", "12345" })
            {
                Assert.False((bool)CallStatic(typeof(ForgotPassword), "IsUnlockCode", 123456u, code));
            }
        }

        /// <summary>
        /// ChangePassword packs the 4-digit code that the chassis stores (and that the host
        /// compares) as ASCII bytes, first digit highest; anything else is refused.
        /// </summary>
        [Theory]
        [InlineData("1234", 0x31323334u)]
        [InlineData("123", null)]
        [InlineData("12a4", null)]
        public void Password_is_packed_from_exactly_four_digits(string text, uint? packed)
        {
            PeldeLia.Tests.Viewer.XDisplay.Ensure();
            System.Windows.Forms.TextBox box = new System.Windows.Forms.TextBox();
            box.Text = text;
            object[] args = { box };
            if (packed.HasValue)
            {
                Assert.Equal(packed.Value, (uint)CallOnBareForm(typeof(ChangePassword), "ConvertToPassword", args));
            }
            else
            {
                TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => CallOnBareForm(typeof(ChangePassword), "ConvertToPassword", args));
                Assert.Equal("BadPasswordException", refused.InnerException.GetType().Name);
            }
        }

        /// <summary>
        /// Runs a ChangePassword's OK or Remove handler on a dialog for a chassis whose admin
        /// password is adminCode (its layout resources are not readable by Mono's WinForms, so the
        /// dialog gets bare text boxes instead).
        /// </summary>
        private static (System.Windows.Forms.DialogResult result, uint password) RunChangePassword(string button, string adminCode, string oldCode, string newCode, string confirmCode)
        {
            PeldeLia.Tests.Viewer.XDisplay.Ensure();
            Type type = typeof(ChangePassword);
            ChangePassword dialog = (ChangePassword)RuntimeHelpers.GetUninitializedObject(type);
            GC.SuppressFinalize(dialog);
            uint admin = 0;
            foreach (char digit in adminCode)
            {
                admin = (admin << 8) | digit;
            }
            type.GetField("_AdminPassword", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, admin);
            type.GetField("_Password", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, admin);
            foreach (var box in new[] { ("_tbOldPassword", oldCode), ("_tbNewPassword", newCode), ("_tbConfirmNewPassword", confirmCode) })
            {
                System.Windows.Forms.TextBox textBox = new System.Windows.Forms.TextBox();
                textBox.Text = box.Item2;
                type.GetField(box.Item1, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(dialog, textBox);
            }
            try
            {
                type.GetMethod(button, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { null, EventArgs.Empty });
            }
            catch (TargetInvocationException e) when (e.InnerException is FileNotFoundException && e.InnerException.Message.Contains("PresentationFramework"))
            {
                // The message box the dialog shows last (TalviTro) centres itself on the WPF main
                // window, and WPF is not on this runtime; the dialog's outcome is set before it.
            }
            return (dialog.DialogResult, dialog.Password);
        }

        [Theory]
        [InlineData("_btnOK_Click", "1234", "1234", "5678", "5678", System.Windows.Forms.DialogResult.OK, "5678")]
        [InlineData("_btnOK_Click", "1234", "4321", "5678", "5678", System.Windows.Forms.DialogResult.None, "1234")]
        [InlineData("_btnOK_Click", "1234", "1234", "5678", "5679", System.Windows.Forms.DialogResult.None, "1234")]
        [InlineData("_btnRemovePassword_Click", "1234", "4321", "", "", System.Windows.Forms.DialogResult.None, "1234")]
        [InlineData("_btnRemovePassword_Click", "1234", "1234", "", "", System.Windows.Forms.DialogResult.OK, "")]
        public void Changing_or_removing_a_set_password_needs_the_old_one(string button, string adminCode, string oldCode, string newCode, string confirmCode,
            System.Windows.Forms.DialogResult result, string passwordAfter)
        {
            var outcome = RunChangePassword(button, adminCode, oldCode, newCode, confirmCode);
            uint expected = 0;
            foreach (char digit in passwordAfter)
            {
                expected = (expected << 8) | digit;
            }
            Assert.Equal(result, outcome.result);
            Assert.Equal(expected, outcome.password);
        }

        [Theory]
        [InlineData("01:30", true, 90)]
        [InlineData("60:00", true, 3600)]
        [InlineData("01:75", true, 135)]
        [InlineData("  :  ", false, 0)]
        public void Custom_logging_interval_text_converts_from_mm_ss(string text, bool converts, int seconds)
        {
            object[] args = { text, null };
            bool result = (bool)CallOnBareForm(typeof(ConfigChassisNVForm), "ConvertLoggingInterval", args);

            Assert.Equal(converts, result);
            Assert.Equal(TimeSpan.FromSeconds(seconds), (TimeSpan)args[1]);
        }

        /// <summary>
        /// Init puts each slider on the entry nearest the chassis value; a logging interval that is
        /// not in the list exactly goes to the custom box instead.
        /// </summary>
        [Theory]
        [InlineData("_loggingIntervalList", 1000, 1000)]
        [InlineData("_loggingIntervalList", 90000, 60000)]
        [InlineData("_backlightShutoffList", 0, 0)]
        [InlineData("_backlightShutoffList", 50000, 45000)]
        [InlineData("_autoShutoffList", 7200000, 3600000)]
        public void Sliders_start_at_the_entry_nearest_the_chassis_setting(string list, int chassisMs, int entryMs)
        {
            List<TimeSpan> entries = StaticList(list);
            int index = (int)CallOnBareForm(typeof(ConfigChassisNVForm), "FindBestMatchIndex", new object[] { entries, TimeSpan.FromMilliseconds(chassisMs) });

            Assert.Equal(TimeSpan.FromMilliseconds(entryMs), entries[index]);
        }

        private static string PageResource(string name)
        {
            return (string)typeof(ConfigChassisNVForm).Assembly.GetType("GarvoNia.PeldeLia.nVisionConfig.Properties.Resources")
                .GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// The chassis page shows the chassis' recording-time estimate in its own words.
        /// </summary>
        [Fact]
        public void Recording_time_estimate_reads_in_the_page_text()
        {
            CommBase comm = null;
            ChassisnVision chassis = new ChassisnVision(ref comm, ChassisBase.ChassisState.Operational);
            string format = PageResource("RecordingTime");
            string notAvailable = PageResource("RecordingNotAvailable");
            List<ChassisnVision.ScreenID> screens = new List<ChassisnVision.ScreenID> { ChassisnVision.ScreenID.WID_SingleReadingLower };

            Assert.Equal(notAvailable, chassis.CalculateRecordingTime(screens, format, notAvailable));

            ModuleBARO baro = new ModuleBARO(3, chassis);
            baro.Enabled = true;
            chassis.Modules.Add(baro);
            chassis.LoggingInterval = TimeSpan.FromSeconds(1);
            Assert.Equal(string.Format(format, 11, "days"), chassis.CalculateRecordingTime(screens, format, notAvailable));
        }

        internal static ChassisnVision Connect(Gauge gauge)
        {
            CommBase comm = new CommTCP(IPAddress.Loopback, gauge.Port);
            comm.NewLine = ChassisnVision.NewLine;
            comm.Open();
            Assert.True(ChassisnVision.Identify(ref comm, out ChassisBase.ChassisState state));
            ChassisnVision chassis = new ChassisnVision(ref comm, state);
            Assert.True(chassis.Connect(true, true));
            return chassis;
        }

        /// <summary>
        /// The pressure page's user-unit name and factor edits, on a module with its user unit
        /// enabled: a pending change, still the enabled user unit when another unit is unchecked
        /// afterwards, written by Update Gauge and read back after reconnecting. The page is made
        /// without its constructor and given what its Init sets for these handlers.
        /// </summary>
        [Fact]
        public void Pressure_page_user_unit_edit_is_written_and_stays_enabled()
        {
            XDisplay.Ensure();
            using (Gauge gauge = new Gauge(0))
            {
                gauge.Module(1).Values["AVAILIBLEUNITS"] = "80000221";
                gauge.Start();
                ChassisnVision chassis = Connect(gauge);
                ModulePressure lower = (ModulePressure)chassis.GetModule(ModulenVision.ModulePosition.Lower);
                ConfigPressureForm page = (ConfigPressureForm)RuntimeHelpers.GetUninitializedObject(typeof(ConfigPressureForm));
                GC.SuppressFinalize(page);
                CheckedListBox units = new CheckedListBox();
                foreach (GarvoNia.Common.Unit unit in lower.AvailableUnits)
                {
                    units.SetItemChecked(units.Items.Add(unit), lower.EnabledUnits.Contains(unit));
                }
                foreach ((string field, object value) in new (string, object)[] { ("_module", lower), ("_clbEnabledUnits", units),
                    ("_tbUserUnitName", new TextBox { Text = "inHgX" }), ("_tbUserUnitSlope", new TextBox { Text = "2.036" }) })
                {
                    typeof(ConfigPressureForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, value);
                }
                void Handle(string handler, EventArgs e) => typeof(ConfigPressureForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { null, e });

                Handle("_tbUserUnitName_Validated", EventArgs.Empty);
                Handle("_tbUserUnitSlope_Validated", EventArgs.Empty);
                Assert.True(chassis.HasChanges);
                int kPa = lower.AvailableUnits.ToList().FindIndex(u => u.Value == GarvoNia.Common.Unit.Units.kPa);
                Handle("_clbEnabledUnits_ItemCheck", new ItemCheckEventArgs(kPa, CheckState.Unchecked, CheckState.Checked));
                Assert.Equal(new[] { "psi", "bar", "inHgX" }, lower.EnabledUnits.Select(u => u.ShortName));
                Assert.Contains(lower.UserUnit, lower.EnabledUnits);

                Assert.True(chassis.WriteChanges());
                Assert.False(chassis.HasChanges);
                chassis.Disconnect();
                lower = (ModulePressure)Connect(gauge).GetModule(ModulenVision.ModulePosition.Lower);
                Assert.Equal(new object[] { "inHgX", 2.036f }, new object[] { lower.UserUnitName, lower.UserUnitSlope });
            }
        }

        [Theory]
        [InlineData(0, false, "Always On")]
        [InlineData(-1000, false, "Always Off")]
        [InlineData(90000, false, "1 minute 30 seconds")]
        [InlineData(3600000, false, "1 hour")]
        [InlineData(100, true, "10 per second")]
        [InlineData(2000, true, "2 seconds")]
        public void Slider_labels_name_the_interval(int ms, bool asRate, string label)
        {
            Assert.Equal(label, CallStatic(typeof(ConfigChassisNVForm), "TimeSpanShortString", TimeSpan.FromMilliseconds(ms), asRate));
        }
    }
}
