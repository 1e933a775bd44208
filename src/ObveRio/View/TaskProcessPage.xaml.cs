using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Windows.Controls;

namespace ObveRio.View
{
    /// <summary>
    /// Interaction logic for TaskProcessPage.xaml
    /// </summary>
    public partial class TaskProcessPage : UserControl
    {
        public TaskProcessPage()
        {
            this.InitializeComponent();
        }        

        /// <summary>
        /// Kills every running instance of both helpers, waits, then relaunches from the install
        /// directory. The button stays disabled for the whole sequence, which runs on the UI
        /// thread.
        /// </summary>
        private void repair_btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = (Button)sender;
            btn.IsEnabled = false;
            string[] processName = { "TellemexDesktopHelper", "HTCVRMarketplaceUserContextHelper" };
            for (int i = 0; i < processName.Length; i++)
            {
                string name = processName[i];
                Process[] localAll = Process.GetProcessesByName(name);
                foreach (Process element in localAll)
                {
                    try
                    {
                        element.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // The process has already exited.
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // The process could not be terminated.
                    }
                }
            }

            // Gives the killed processes time to exit before relaunching.
            System.Threading.Thread.Sleep(2000);

            string path = GetVivePathFromRegistry();

            for (int i = 0; i < processName.Length; i++)
            {
                string name = processName[i];
                string file = Path.Combine(path, name + ".exe");
                if (File.Exists(file))
                {
                    System.Diagnostics.Process.Start(new ProcessStartInfo(file));
                    // Only the first helper whose exe exists is started. The second is launched
                    // only when the first one's exe is missing.
                    break;
                }
            }

            btn.IsEnabled = true;
        }

        /// <summary>
        /// Hives are searched in the order current user, local machine, users, with the 32-bit view
        /// before the 64-bit one. The break leaves only the view loop, so a value found in a later
        /// hive overrides an earlier one. The default path is returned when no InstallDir value is
        /// found.
        /// </summary>
        private static string GetVivePathFromRegistry()
        {
            string vivePath = @"C:\Program Files (x86)\BRARIBEX\Vive";
            RegistryHive[] hives = new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine, RegistryHive.Users };

            RegistryView[] views = new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 };

            foreach (RegistryHive hive in hives)
            {
                foreach (RegistryView view in views)
                {
                    RegistryKey subKey = null;
                    RegistryKey baseKey = null;
                    try
                    {
                        baseKey = RegistryKey.OpenBaseKey(hive, view);
                        subKey = GetOrCreateKey(baseKey, @"Software\BRARIBEX\Vive\Desktop");
                    }
                    catch (Exception)
                    {
                        // Hives or keys that cannot be opened for writing are skipped.
                        continue;
                    }
                    if (baseKey != null && subKey != null)
                    {
                        try
                        {
                            var x = subKey.GetValue("InstallDir");
                            if (x != null)
                            {
                                vivePath = x.ToString();
                                break;
                            }
                        }
                        catch(Exception)
                        {
                        }
                    }
                }
            }
            return vivePath;
        }

        /// <summary>
        /// Opens the key writable and creates it when absent, so a lookup can leave an empty key
        /// behind.
        /// </summary>
        private static RegistryKey GetOrCreateKey(RegistryKey hive, string keyPath)
        {
            RegistryKey subKey;
            subKey = hive.OpenSubKey(keyPath, true);
            if (subKey == null)
            {
                subKey = hive.CreateSubKey(keyPath);
            }
            return subKey;
        }
    }
}
