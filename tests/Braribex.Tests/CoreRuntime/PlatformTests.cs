/*
 * Checks platform helpers on a host that is not Windows. The machine id, a free local port,
 * process path lookup, disk space and PEM key loading give real answers. Helpers for Windows
 * services, users, URI schemes, HID devices and file signatures return their empty defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.IO;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Shell;
using Xunit;

namespace Braribex.Tests.CoreRuntime
{
    using Platform = Braribex.Vita.Core.Runtime.Platform;

    public class PlatformTests
    {
        [Fact]
        public void NotWindowsAndMachineIdComesFromTheMachineIdFile()
        {
            Assert.False(Platform.IsWindows);
            // The machine-id file may be absent. The exact value is compared only when one was
            // read; otherwise a non-blank id is all that is required.
            var expected = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
            Assert.False(string.IsNullOrWhiteSpace(Platform.GetMachineId()));
            if (!string.IsNullOrWhiteSpace(expected))
            {
                Assert.Equal(expected, Platform.GetMachineId());
            }
        }

        [Fact]
        public void RandomUnusedPortCanBeBound()
        {
            var port = LocalPortManager.GetRandomUnusedPort();
            Assert.InRange(port, 1, 65535);
            var listener = new TcpListener(IPAddress.Loopback, port);
            // Binding the port on loopback and releasing it shows the port was free when it was
            // handed out.
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void WindowsOnlyHelpersAnswerTheirDefaults()
        {
            Assert.False(ServiceManager.CheckIfExists("winmgmt"));
            Assert.Null(UserManager.GetFirstActiveUser());
            Assert.Null(UriSchemeManager.GetInstance().GetSystemUriScheme("steam").CommandPath);
            Assert.Empty(UsbManager.GetHidDevices());
            Assert.Null(UsbManager.GetHidFeatureReport("/dev/null", 4));

            var info = FilePropertiesInfo.GetPropertiesInfo(new FileInfo(typeof(Platform).Assembly.Location));
            Assert.False(string.IsNullOrWhiteSpace(info.Version));
            // Without Windows signature checks, the assembly file reports a version but is not
            // verified and has no signer subject.
            Assert.False(info.Verified);
            Assert.Null(info.SubjectName);
        }

        [Fact]
        public void ProcessPathAndDiskSpaceAreRead()
        {
            Assert.Equal(Environment.ProcessPath, ProcessManager.GetProcessPathById(Environment.ProcessId));
            Assert.Null(ProcessManager.GetProcessPathById(-1));
            Assert.True(FileSystemManager.GetDiskFreeSpaceFor(new DirectoryInfo(Path.GetTempPath())) > 0);
        }

        [Fact]
        public void PemPublicKeyVerifiesASignatureOfItsPrivateKey()
        {
            using (var rsa = RSA.Create(2048))
            {
                var data = Encoding.UTF8.GetBytes("app\nmessage");
                // The signature uses SHA-1 with PKCS#1 v1.5 padding, which is what VerifyData
                // checks when it is given the SHA1 OID.
                var signature = rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                var loaded = PEMKeyLoader.CryptoServiceProviderFromPublicKeyInfo(rsa.ExportSubjectPublicKeyInfoPem());
                Assert.True(loaded.VerifyData(data, CryptoConfig.MapNameToOID("SHA1"), signature));
                // Flipping one bit of the signed data must make the same signature fail.
                data[0] ^= 1;
                Assert.False(loaded.VerifyData(data, CryptoConfig.MapNameToOID("SHA1"), signature));
            }
        }
    }
}
