using System.Reflection;
using System.Runtime.CompilerServices;
using GarvoNia.Chassis;
using GarvoNia.Common.Communication;
using GarvoNia.Common.Util;
using GarvoNia.Modules.nVisionModules;
using GarvoNia.PeldeLia.nVisionConfig.Config.nVision.Chassis;
using Xunit;

namespace PeldeLia.Tests.Config
{
    /// <summary>
    /// Rules of the nVision configuration pages (005). The pages are WinForms forms, which cannot
    /// be shown here, so their non-UI methods are called by reflection; a method that reads no
    /// instance state runs on an instance made without its constructor.
    /// </summary>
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
            MethodInfo method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            object result = method.Invoke(form, args);
            return result;
        }

        private static List<TimeSpan> StaticList(string field)
        {
            return (List<TimeSpan>)typeof(ConfigChassisNVForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        [Fact]
        public void ForgotPassword_takes_only_the_factory_unlock_code_of_the_chassis_serial()
        {
            const uint serial = 123456;
            string factoryCode = (string)CallStatic(typeof(GenerateUnlockCode), "UnlockCode", (int)serial);
            string otherSerialsCode = (string)CallStatic(typeof(GenerateUnlockCode), "UnlockCode", 654321);
            string wrongCode = ((int.Parse(factoryCode) + 1) % 10000).ToString("D4");

            Assert.Matches("^[0-9]{4}$", factoryCode);
            Assert.True((bool)CallStatic(typeof(ForgotPassword), "IsUnlockCode", serial, factoryCode));
            Assert.True((bool)CallStatic(typeof(ForgotPassword), "IsUnlockCode", serial, " " + factoryCode + " "));
            Assert.False((bool)CallStatic(typeof(ForgotPassword), "IsUnlockCode", serial, wrongCode));
            Assert.False((bool)CallStatic(typeof(ForgotPassword), "IsUnlockCode", serial, string.Empty));
            if (otherSerialsCode != factoryCode)
            {
                Assert.False((bool)CallStatic(typeof(ForgotPassword), "IsUnlockCode", serial, otherSerialsCode));
            }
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
