/*
 * About dialog that, once loaded, reads version data from the entry assembly through
 * MechanicalVersion and shows it as version plus build count. The OK button sets DialogResult, and
 * hyperlink clicks go to Process.Start.
 */
using System.Windows;
using System.Reflection;
using MahApps.Metro.Controls;
using Mechanical3.Misc;
using System.Windows.Navigation;
using System;
using System.Diagnostics;

namespace CalvoRa.Views
{
    public partial class AboutWindow : MetroWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MechanicalVersion version = new MechanicalVersion(Assembly.GetEntryAssembly(), "CalvoRa.version.json");
            versionTextBlock.Text = $"Version {version.Version}.{version.VersionBuildCount}";
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OpenLink(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the navigation handled keeps the window itself from navigating to the link.
            e.Handled = true;
        }
    }
}
