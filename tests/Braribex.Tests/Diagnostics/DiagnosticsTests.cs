using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Diagnostics;
using Braribex.Tellemex.Platform.Diagnostics.System;
using Braribex.Tellemex.Platform.VR.OpenVR;
using Xunit;

namespace Braribex.Tests.Diagnostics
{
    public class DiagnosticsTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("diagnostics-").FullName;
        private readonly List<Process> _processes = new List<Process>();

        public void Dispose()
        {
            foreach (var process in _processes.Where(p => !p.HasExited))
            {
                process.Kill();
            }
            Directory.Delete(_folder, true);
        }

        private string Write(string relativePath, string content = "")
        {
            var path = Path.Combine(_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private static T CallPrivate<T>(Type type, string name, params object[] args)
        {
            var method = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            return (T) method.Invoke(null, args);
        }

        [Fact]
        public void SteamLibrariesAreTheNumberedFoldersOfTheLibraryFileThatExist()
        {
            var library = Directory.CreateDirectory(Path.Combine(_folder, "Steam Library")).FullName;
            // Relative paths: a value starting with '/' reads as a comment (there paths start with a drive letter).
            var vdf = Write("libraryfolders.vdf", "// library list\n\"LibraryFolders\"\n{\n\t\"TimeNextStatsReport\"\t\t\"1561832478\"\n" +
                "\t\"1\"\t\t\"" + Path.GetRelativePath(Environment.CurrentDirectory, library) + "\"\n" +
                "\t\"2\"\t\t\"" + Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(_folder, "gone")) + "\"\n}\n");

            var folders = CallPrivate<List<DirectoryInfo>>(typeof(SteamManager), "ParseVdfFile", new FileInfo(vdf));

            Assert.Equal(new[] { library }, folders.Select(folder => folder.FullName));
        }

        [Fact]
        public void VdfParserReadsNestedSectionsEscapesEmptyValuesAndNumbers()
        {
            var vdf = Write("appmanifest.acf", "\"AppState\"\n{\n\t\"appid\"\t\"250820\"\n\t\"name\"\t\"Steam\\\"VR\\\" {beta}\"\n\t\"BetaKey\"\t\"\"\n" +
                "\t\"UserConfig\"\n\t{\n\t\t\"language\"\t\"english\"\n\t}\n\t\"SizeOnDisk\"\t\"-12.5kb\"\n}\n");

            var keyValues = new SteamManager.VDFSimpleParser { UsesEscapeSequences = true }.ParseFile(new FileInfo(vdf));

            Assert.Equal(250820m, SteamManager.KeyValues.FindKey(keyValues, new[] { "AppState", "appid" }).GetNumberValue());
            Assert.Equal("Steam\"VR\" {beta}", SteamManager.KeyValues.FindKey(keyValues, new[] { "AppState", "name" }).GetStringValue());
            Assert.Equal("", SteamManager.KeyValues.FindKey(keyValues, new[] { "AppState", "BetaKey" }).GetStringValue());
            Assert.Equal("english", SteamManager.KeyValues.FindKey(keyValues, new[] { "AppState", "UserConfig", "language" }).GetStringValue());
            Assert.Equal(-12.5m, SteamManager.KeyValues.FindKey(keyValues, new[] { "AppState", "SizeOnDisk" }).GetNumberValue());
            Assert.Null(SteamManager.KeyValues.FindKey(keyValues, new[] { "appstate" }));
        }

        [Fact]
        public async Task HeaderImageIsFetchedFromTheStoreOnceThenServedFromTheCache()
        {
            WebStandIn.Point("BraribexTellemexPlatformDiagnosticsSteamAppDetailsUri", "api/appdetails/");
            var appId = Random.Shared.Next(100000000, 999999999).ToString();
            StandIn.Kind("steamapp")[appId] = new JsonObject { ["header_image"] = "steam/apps/" + appId + "/header.jpg" };

            var fetched = SteamManager.GetHeaderImageUriFromStore(SteamManager.AppIdPrefix + appId);
            StandIn.Kind("steamapp")[appId] = new JsonObject { ["header_image"] = "changed.jpg" };

            Assert.Equal(WebStandIn.BaseUri + "steam/apps/" + appId + "/header.jpg", fetched.ToString());
            Assert.Equal(fetched, await SteamManager.GetHeaderImageUriFromStoreAsync(appId));
            Assert.Null(await SteamManager.GetHeaderImageUriFromStoreAsync((long.Parse(appId) + 1).ToString()));
            Assert.Null(SteamManager.GetHeaderImageUriFromStore("steam.app.x1"));
        }

        [Fact]
        public void SteamVRRuntimesAndDriversAreReadFromTheOpenVRPathsFile()
        {
            var runtime = Path.Combine(_folder, "SteamVR");
            var noServer = Path.Combine(_folder, "NoServer");
            Write(Path.Combine(runtime, "bin", "version.txt"), "1.27.5\nx");
            Write(Path.Combine(runtime, "bin", "win64", "vrmonitor.exe"));
            Write(Path.Combine(runtime, "bin", "win64", "vrserver.exe"));
            Write(Path.Combine(noServer, "bin", "win32", "vrmonitor.exe"));
            var driver = Path.GetDirectoryName(Write(Path.Combine("lighthouse", "driver.vrdrivermanifest"), "{\"name\":\"lighthouse\"}"));
            var unnamed = Path.GetDirectoryName(Write(Path.Combine("unnamed", "driver.vrdrivermanifest"), "{}"));
            var paths = new JsonObject
            {
                ["runtime"] = new JsonArray(runtime, noServer, Path.Combine(_folder, "gone")),
                ["external_drivers"] = new JsonArray(driver, unnamed)
            };
            Write(Path.Combine("appdata", "openvr", "openvrpaths.vrpath"), paths.ToJsonString());
            Environment.SetEnvironmentVariable("LocalAppData", Path.Combine(_folder, "appdata"));

            var runtimes = SteamVRManager.Windows.GetRuntimeListInPlatform();
            var drivers = SteamVRManager.Windows.GetExternalDriverListInPlatform();

            var found = Assert.Single(runtimes);
            Assert.Equal(runtime, found.InstallPath.FullName);
            Assert.Equal("1.27.5", found.InstallVersion);
            Assert.Null(found.VRMonitor32Path);
            Assert.Equal("vrserver.exe", found.VRServer64Path.Name);
            Assert.Equal("lighthouse", Assert.Single(drivers).Name);
        }

        [Fact]
        public void HidIdsMapToHeadsetsAndTheirNames()
        {
            var types = (Dictionary<string, HmdDeviceManager.DeviceType>) typeof(HmdDeviceManager)
                .GetField("UniqueIdWithDeviceType", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Assert.Equal(HmdDeviceManager.DeviceType.BraribexVivePro, types[CallPrivate<string>(typeof(HmdDeviceManager), "GetUniqueId", "28de", "2300")]);
            Assert.Equal(HmdDeviceManager.DeviceType.OculusRiftS, types[CallPrivate<string>(typeof(HmdDeviceManager), "GetUniqueId", "2833", "0051")]);
            Assert.Equal("BRARIBEX VIVE Pro Eye", HmdDeviceManager.ToSupportedDisplayName(HmdDeviceManager.DeviceType.BraribexViveProEye));
            Assert.Equal("Samsung", HmdDeviceManager.ToSupportedManufacturerName(HmdDeviceManager.DeviceType.SamsungOdysseyPlus));
            Assert.Equal("Unknown Device", HmdDeviceManager.ToSupportedDisplayName(HmdDeviceManager.DeviceType.BraribexViveFocus));
            Assert.Equal("Unknown Manufacturer", HmdDeviceManager.ToSupportedManufacturerName(HmdDeviceManager.DeviceType.Unknown));
        }

        [Fact]
        public void ProEyeFeatureReportCarriesEyeTrackingAtOffset22AndAShortReportIsRefused()
        {
            var report = new byte[64];
            report[22] = 1;

            var parsed = CallPrivate<object>(typeof(HmdDeviceManager), "GetObjectFromBytes", report, typeof(HmdDeviceManager.ViveProFeatureReport));

            Assert.Equal(1, ((HmdDeviceManager.ViveProFeatureReport) parsed).EyeTrackingSupported);
            Assert.Null(CallPrivate<object>(typeof(HmdDeviceManager), "GetObjectFromBytes", new byte[61], typeof(HmdDeviceManager.ViveProFeatureReport)));
        }

        private Process StartNamed(string name)
        {
            var executable = Path.Combine(_folder, name);
            File.Copy("/bin/sleep", executable);
            var process = Process.Start(executable, "60");
            _processes.Add(process);
            return process;
        }

        [Fact]
        public void LegacyAppListCarriesTheDatesTheLocalStoreSent()
        {
            using var localStore = new HttpListener();
            localStore.Prefixes.Add("http://localhost:35447/");
            localStore.Start();
            var served = Task.Run(() =>
            {
                var context = localStore.GetContext();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(
                    "[{\"AppId\":\"app-1\",\"PurchaseTime\":\"\\/Date(1600000000000)\\/\",\"SubscriptionExpirationDate\":\"\\/Date(1700000000000)\\/\"}]"));
                context.Response.Close();
            });

            var app = Assert.Single(TellemexDesktopManager.LegacyConsole.GetCompactApplicationList("app-1", 0));
            served.Wait();

            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1600000000000).UtcDateTime, app.PurchaseTime.ToUniversalTime());
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).UtcDateTime, app.SubscriptionExpirationDate.ToUniversalTime());
        }

        [Fact]
        public void DesktopClientIsProbedByProcessNameAndKilledWithItsService()
        {
            var launcher = StartNamed("Vive");
            var service = StartNamed("TellemexDesktopService");
            var info = new TellemexDesktopManager.TellemexDesktopInfo
            {
                LaunchPath = new FileInfo(Write("Vive.exe")),
                TellemexDesktopPath = new FileInfo(Path.Combine(_folder, "Vive.exe")),
                TellemexDesktopServicePath = new FileInfo(Write("TellemexDesktopService.exe"))
            };

            Assert.True(TellemexDesktopManager.Windows.IsRuntimeRunningInPlatform(info));
            Assert.True(TellemexDesktopManager.Windows.KillRuntimeInPlatform(info));

            Assert.True(launcher.HasExited);
            Assert.True(service.HasExited);
            Assert.False(TellemexDesktopManager.Windows.IsRuntimeRunningInPlatform(info));
        }

        [Fact]
        public void OffWindowsTheManagersGiveTheirEmptyAnswers()
        {
            Assert.Empty(HmdDeviceManager.GetConnectedDeviceList());
            Assert.Empty(SteamVRManager.GetRuntimeList());
            Assert.False(SteamVRManager.IsRuntimeRunning());
            Assert.False(WebBrowserManager.Launch(new Uri("https://127.0.0.1/oauth2")));
            Assert.Equal(string.Empty, OobeUpdaterManager.GetAutoRegisterDigest());
            Assert.Equal(Runtime.ApplicationError.RuntimeNotInstalled, OobeUpdaterManager.UpdateOpenVRRegistration());
            Assert.False(OobeUpdaterManager.IsPackageUpdateAvailable());
            Assert.False(TellemexVRManager.StartPreview("1234"));
            Assert.False(OobeVivePairManager.LaunchRuntime());
            Assert.Empty(TellemexDesktopManager.GetRuntimeList());
            Assert.Empty(TellemexClientManager.GetRuntimeList());
            Assert.Empty(SecurityProviderManager.GetProviderList());
            Assert.Equal(PlatformManager.OsProductType.Unknown, PlatformManager.CheckOsProductType());
            Assert.Equal(SecurityPolicyManager.FipsStatus.Unknown, SecurityPolicyManager.ModifyFips(true));
            Assert.Empty(DriverManager.GetInstalledDriverList());
            Assert.Empty(WindowsUpdateManager.CheckHotfixes());
            Assert.Empty(WindowsUpdateManager.CheckUpdates());
        }
    }
}
