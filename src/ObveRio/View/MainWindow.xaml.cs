/*
 * Main window code that sets the process culture from a language value in the current user's
 * registry before its XAML loads, lets the user drag the window with the left mouse button, and
 * can raise the window above others.
 */
using System.Windows;
using System.Windows.Input;
using ObveRio.ViewModel;
using System.Windows.Controls;
using System;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Globalization;
using System.Threading;

namespace ObveRio.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Called before InitializeComponent so the culture is in place before the XAML is
            // loaded.
            SetCurrentCulture();
            InitializeComponent();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            DragMove();
        }

        /// <summary>
        /// Converts the stored value by swapping underscores for hyphens, so "en_US" becomes
        /// "en-US", while "es_LA" maps to "es-US". It sets the culture for both the current thread
        /// and new threads. Any failure, such as a missing key or an unknown culture name, is
        /// swallowed and the system culture stays.
        /// </summary>
        private static void SetCurrentCulture()
        {
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\BRARIBEX\\BRARIBEX Vive", true);
                if (key != null)
                {
                    String language = (String)key.GetValue("Language");
                    if (language != null)
                    {
                        string cultureName = "";
                        if (language.Equals("es_LA"))
                        {
                            cultureName = "es-US";
                        }
                        else
                        {
                            cultureName = language.Replace("_", "-");
                        }
                        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureName);
                        CultureInfo culture = new CultureInfo(cultureName);
                        CultureInfo.DefaultThreadCurrentUICulture = culture;
                        CultureInfo.DefaultThreadCurrentCulture = culture;
                    }
                }
            }
            catch(Exception)
            { }        
        }

        public void BringMainWindowToFront()
        {
            this.Activate();

            // Setting Topmost and then clearing it lifts the window above the others once without
            // keeping it pinned on top.
            this.Topmost = true;
            this.Topmost = false;

            this.Focus();
        }
    }
}
