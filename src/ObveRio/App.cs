using Common.Model;
using log4net;
using System;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using ObveRio.Properties;
using System.Windows.Interop;
using System.Diagnostics;
using System.IO;
using ObveRio.Properties;

namespace ObveRio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog s_log = LogManager.GetLogger(typeof(App));

        /// <summary>
        /// Created with initial ownership. The first process to construct it holds the mutex, and
        /// later instances find it already owned.
        /// </summary>
        static readonly Mutex s_mutex = new Mutex(true, "{8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F}");

        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public static SourceType SourceType { get; private set; }

        public App()
        {
            // Enables TLS 1.1 and 1.2 alongside TLS 1.0 for later HTTPS requests, so this has to
            // run before any request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            log4net.Config.XmlConfigurator.Configure();
            s_log.Info("ViveDiag started...");
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                SourceType sourceType;
                // If the first argument does not parse, sourceType keeps the enum's default value.
                Enum.TryParse(e.Args[0], true, out sourceType);
                SourceType = sourceType;
            }

            // In the first instance this is a second, recursive acquire. Releasing once still
            // leaves the ownership taken at construction, so the mutex stays held for the life of
            // the process. Any later instance times out at once.
            if (s_mutex.WaitOne(TimeSpan.Zero, true))
            {
                s_mutex.ReleaseMutex();
            }
            else
            {

                Process currentProc = Process.GetCurrentProcess();
                // Processes are matched by module name without the extension.
                string moduleName = Path.GetFileNameWithoutExtension(currentProc.MainModule.ModuleName).ToLower();
                int currentPID = currentProc.Id;

                var processList = Process.GetProcessesByName(moduleName);
                foreach (Process proc in processList)
                {
                    if (proc.Id != currentPID)
                    {
                        bringToFront(proc.MainWindowHandle);
                    }
                }
                // Other instances are brought forward first, then this one exits with code 1.
                Environment.Exit(1);
            }

            // Dependencies are loaded from embedded resources named "<assembly name>.dll". The
            // first resource name ending with that text is used.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                string resourceName = new AssemblyName(args.Name).Name + ".dll";
                string resource = Array.Find(this.GetType().Assembly.GetManifestResourceNames(), element => element.EndsWith(resourceName));
                if (resource == null)
                {
                    return null;
                }

                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    Byte[] assemblyData = new Byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }
        private void bringToFront(IntPtr mainWindowHandle)
        {
            // Processes without a main window report a zero handle.
            if (mainWindowHandle == IntPtr.Zero)
            {
                return;
            }
            SetForegroundWindow(mainWindowHandle);
        }
    }
}
