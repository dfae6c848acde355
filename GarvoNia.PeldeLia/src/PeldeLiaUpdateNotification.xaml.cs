/*
 * Code-behind for a notice that the app needs a .NET update. The message is built from the entry
 * assembly's file version, a hyperlink handler opens the update link, and an exit handler shuts
 * the application down.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Management;
using NLog;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Animation;
using System.Net.Http;

namespace GarvoNia.PeldeLia
{
    public partial class PeldeLiaUpdateNotification
    {
        public PeldeLiaUpdateNotification()
        {
            InitializeComponent();
            UpdateMessage.Text = $"PeldeLia {FindDisplayVersion()} requires an update to Microsoft .NET 4.0 to run.";
        }

        private void ExitApplication(object sender, RoutedEventArgs e)
        {
            // Explicit shutdown mode means closing windows alone won't end the app; the next line
            // ends it directly.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Application.Current.Shutdown();
        }

        private string FindDisplayVersion()
        {
            var fileVer = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            var display = $"Version {fileVer.FileMajorPart}.{fileVer.FileMinorPart}";
            // A nonzero private part becomes a letter suffix counted from 'a'. For example,
            // version 3.2 with private part 2 gives 2 - 1 + 97 = 98, which is 'b', so the text
            // reads "Version 3.2b".
            if (fileVer.FilePrivatePart > 0)
            {
                display += Convert.ToChar(Convert.ToChar(fileVer.FilePrivatePart) - 1 + 97);
            }

            return display;
        }

        private void GoToUpdatePage(object sender, RequestNavigateEventArgs e)
        {
            // Opens the URI through the shell and marks the event handled, so the hyperlink does
            // not also navigate on its own.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
