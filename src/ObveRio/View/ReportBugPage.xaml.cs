/*
 * Page code that can raise its host window and opens clicked hyperlinks outside the application.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;

namespace ObveRio.View
{
    /// <summary>
    /// Interaction logic for ReportBugPage.xaml
    /// </summary>
    public partial class ReportBugPage : UserControl
    {
        public ReportBugPage()
        {
            this.InitializeComponent();
        }

        public void BringMainWindowToFront()
        {
            // Assumes the page sits in a MainWindow; otherwise the cast throws.
            var win = (MainWindow)Window.GetWindow(this);
            win.BringMainWindowToFront();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Shell execution hands the URI to the system's default handler, and marking the event
            // handled stops any further navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
