using System.Diagnostics;
using System.Runtime.InteropServices;

// Mono's System.Windows.Forms is not safe to start from several threads at once (the test host crashed
// now and then), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeLia.Tests.Viewer
{
    /// <summary>
    /// Mono's System.Windows.Forms creates no control without an X display. When DISPLAY is unset,
    /// an Xvfb (installed by .ci/run) is started for the test process and named in the native
    /// environment, where Mono's XOpenDisplay reads it. It ends when its last client (this test
    /// process) is gone, since ProcessExit is not raised when the test host is killed.
    /// </summary>
    internal static class XDisplay
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        private static readonly object Sync = new object();
        private static bool _ready;

        public static void Ensure()
        {
            lock (Sync)
            {
                if (_ready)
                {
                    return;
                }
                _ready = true;
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                {
                    return;
                }
                Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24 -nolisten tcp -terminate")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // Xvfb picks a free display and writes its number once it takes connections.
                string display = ":" + xvfb.StandardOutput.ReadLine();
                XOpenDisplay(display);   // held until this process ends, so -terminate ends the server with it
                setenv("DISPLAY", display, 1);
                Environment.SetEnvironmentVariable("DISPLAY", display);
            }
        }
    }
}
