using System;
using System.IO;
using System.Text;
using Braribex.Tellemex.Platform.VR;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Braribex.Tests.Platform
{
    public class VRTests
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("oculus-").FullName;

        public VRTests()
        {
            // The reader copies the database to %temp% (set on Windows; named here elsewhere).
            if (Environment.GetEnvironmentVariable("temp") == null)
            {
                Environment.SetEnvironmentVariable("temp", Path.GetTempPath());
            }
        }

        private static byte[] LocalMachineBlob(int version, bool allowed)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                var typeName = Encoding.UTF8.GetBytes("LocalMachine");
                var key = Encoding.UTF8.GetBytes("last_user_allowed_unknown_apps");
                writer.Write(version);
                writer.Write(typeName.Length);
                writer.Write(typeName);
                writer.Write((byte) 'b');
                writer.Write(key.Length);
                writer.Write(key);
                writer.Write(new byte[] {1, 1});
                writer.Write(allowed);
                writer.Write((byte) 0);
            }

            return stream.ToArray();
        }

        private string MakeDatabase(string name, byte[] blob)
        {
            var path = Path.Combine(_folder, name);
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "create table Objects (hashkey text, typename text, value blob);" +
                                      "insert into Objects values ('machine', 'LocalMachine', $value)";
                command.Parameters.AddWithValue("$value", blob);
                command.ExecuteNonQuery();
            }

            return path;
        }

        [Fact]
        public void Datastore_reads_the_unknown_app_setting_of_the_library_database()
        {
            Assert.True(new OculusVR.Datastore(MakeDatabase("v4.sqlite", LocalMachineBlob(4, true))).IsUnknownAppAllowed());
            Assert.Null(new OculusVR.Datastore(MakeDatabase("v3.sqlite", LocalMachineBlob(3, true))).IsUnknownAppAllowed());
            Assert.Empty(new OculusVR.Datastore(MakeDatabase("apps.sqlite", LocalMachineBlob(4, false))).GetApplicationList());
        }

        [Fact]
        public void Manifest_gives_the_launch_details_of_an_installed_app()
        {
            var path = Path.Combine(_folder, "app.json.mini");
            File.WriteAllText(path, "{\"appId\":\"1234\",\"canonicalName\":\"maker-game\",\"launchFile\":\"game.exe\"," +
                                    "\"launchParameters\":\"-vr\",\"version\":\"1.0.3\",\"versionCode\":3}");

            var manifest = new OculusVR.Datastore.Manifest(new FileInfo(path));

            Assert.Equal("1234", manifest.ApplicationId);
            Assert.Equal("game.exe", manifest.LaunchFile);
            Assert.Equal(3, manifest.VersionCode);
            Assert.False(manifest.ThirdParty);
        }
        [Fact]
        public void Manifest_is_read_again_after_the_file_changes()
        {
            var path = Path.Combine(_folder, "app.json.mini");
            File.WriteAllText(path, "{\"appId\":\"1234\",\"canonicalName\":\"maker-game\",\"launchFile\":\"game.exe\",\"version\":\"1.0.3\",\"versionCode\":3}");
            var manifest = new OculusVR.Datastore.Manifest(new FileInfo(path));

            File.WriteAllText(path, "{\"appId\":\"1234\",\"canonicalName\":\"maker-game\",\"launchFile\":\"game.exe\",\"version\":\"1.0.4\",\"versionCode\":4}");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
            manifest.Refresh();

            Assert.Equal("1.0.4", manifest.Version);
        }

    }
}
