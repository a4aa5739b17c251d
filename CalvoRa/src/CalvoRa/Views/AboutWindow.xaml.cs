/*
 * Shows the about dialog: on load it reads the version data from the entry assembly. It closes
 * with a true DialogResult on OK, and opens clicked hyperlinks outside the app.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MahApps.Metro.Controls;
using Mechanical3.Misc;

namespace CalvoRa.Views
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : MetroWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var v = new MechanicalVersion(Assembly.GetEntryAssembly(), "CalvoRa.version.json");

            // For example, Version 3 with build count 12 displays "Version 3.12".
            versionTextBlock.Text = string.Format("Version {0}.{1}", v.Version, v.VersionBuildCount);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OpenLink(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops the hyperlink from navigating again inside the
            // window.
            e.Handled = true;
        }
    }
}
