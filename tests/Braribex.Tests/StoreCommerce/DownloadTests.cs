using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Store;
using Xunit;

namespace Braribex.Tests.StoreCommerce
{
    public class DownloadTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "store2-download-" + Guid.NewGuid().ToString("N"));

        public DownloadTests()
        {
            // Files above 4 KB are fetched in range requests; read once when the source type loads.
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformStoreDownloadPlainHttpChunkSizeInBytes", "4096");
            DownloadManager.DownloadConfig.DownloadCacheFolder = Path.Combine(_root, "cache");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private sealed class Listener : IProgress<DownloadManager.EventInfo>, IProgress<DownloadManager.ProgressInfo>
        {
            public readonly TaskCompletionSource<DownloadManager.EventInfo> End = new TaskCompletionSource<DownloadManager.EventInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly ConcurrentQueue<DownloadManager.ProgressInfo> Progress = new ConcurrentQueue<DownloadManager.ProgressInfo>();
            public string DownloadId;

            public void Report(DownloadManager.EventInfo value)
            {
                if (value.DownloadId == DownloadId && (value.DownloadEvent == DownloadManager.DownloadEvent.DownloadCompleted || value.DownloadEvent == DownloadManager.DownloadEvent.DownloadTerminatedError || value.DownloadEvent == DownloadManager.DownloadEvent.DownloadCancelled))
                {
                    End.TrySetResult(value);
                }
            }

            public void Report(DownloadManager.ProgressInfo value)
            {
                if (value.DownloadId == DownloadId)
                {
                    Progress.Enqueue(value);
                }
            }
        }

        /// <summary>Publishes a folder of files as APPID, owned by a new account, and downloads it.</summary>
        private (Listener Listener, string Source, string Dest) Download(string appId, Action<string> beforeDownload = null)
        {
            var (id, token) = CommerceStandIn.NewAccount();
            string source = Path.Combine(_root, appId + "-src");
            string dest = Path.Combine(_root, appId + "-dest");
            Directory.CreateDirectory(Path.Combine(source, "data"));
            Directory.CreateDirectory(dest);
            File.WriteAllText(Path.Combine(source, "readme.txt"), "hello " + appId);
            File.WriteAllBytes(Path.Combine(source, "data", "level.pak"), Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllBytes(Path.Combine(source, "empty.cfg"), new byte[0]);
            StandIn.PublishApp(appId, source);
            StandIn.Kind("store2-owned")[id] = new JsonObject { [appId] = true };
            beforeDownload?.Invoke(source);

            var infos = new List<DownloadManager.DownloadInfo> { new DownloadManager.DownloadInfo(appId, "1.0", DownloadManager.AppBranch.Production, dest, null, 0, true) };
            var listener = new Listener { DownloadId = DownloadManager.Utils.CreateDownloadId(infos).RetValue };
            var manager = DownloadManager.GetInstance();
            manager.AddEventListener(listener);
            manager.AddProgressListener(listener);
            Assert.Equal(listener.DownloadId, manager.StartDownload(id, token, infos).RetValue);
            Assert.True(listener.End.Task.Wait(TimeSpan.FromSeconds(60)));
            return (listener, source, dest);
        }

        /// <summary>Holds the third range of APPID's level.pak at the CDN and stops the download once it is asked for.</summary>
        private static void StopAtHeldRange(string appId)
        {
            StandIn.Kind("store2-cdn-hold")[appId] = new JsonObject { ["range"] = "bytes=8194-12290" };
            Task.Run(() =>
            {
                SpinWait.SpinUntil(() => StandIn.Kind("store2-cdn-log").Values.Any(e => (string)e["appId"] == appId && (string)e["range"] == "bytes=8194-12290"), 30000);
                DownloadManager.GetInstance().StopDownload();
            });
        }

        [Fact]
        public void Files_land_in_the_folder_with_their_contents_and_progress()
        {
            string appId = "dl-app-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (listener, source, dest) = Download(appId);

            Assert.Equal(DownloadManager.DownloadEvent.DownloadCompleted, listener.End.Task.Result.DownloadEvent);
            foreach (string rel in new[] { "readme.txt", Path.Combine("data", "level.pak"), "empty.cfg" })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, rel)), File.ReadAllBytes(Path.Combine(dest, rel)));
            }
            Assert.Contains(StandIn.Kind("store2-cdn-log").Values, r => (string)r["appId"] == appId && (string)r["range"] == "bytes=4097-8193");
            Assert.Contains(listener.Progress, p => p.TotalSize == 20000 + ("hello " + appId).Length && p.ProgressSize > 0);
        }

        [Fact]
        public void A_stopped_download_resumes_asking_only_for_the_ranges_it_lacks()
        {
            string appId = "dl-resume-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var asked = new HashSet<string>();
            Func<IEnumerable<string>> ranges = () => StandIn.Kind("store2-cdn-log").Where(e => !asked.Contains(e.Key) && (string)e.Value["appId"] == appId && (string)e.Value["path"] == "data/level.pak")
                .Select(e => (string)e.Value["range"]).OrderBy(r => r, StringComparer.Ordinal).ToList();
            // The third range of level.pak is held at the CDN; once asked for, the download is stopped.
            var (stopped, _, dest) = Download(appId, _ => StopAtHeldRange(appId));
            Assert.Equal(DownloadManager.DownloadEvent.DownloadCancelled, stopped.End.Task.Result.DownloadEvent);
            Assert.Equal(8194, new FileInfo(Path.Combine(dest, "data", "level.pak")).Length);

            StandIn.Kind("store2-cdn-hold").TryRemove(appId, out _);
            asked.UnionWith(StandIn.Kind("store2-cdn-log").Keys);
            var (resumed, source, _) = Download(appId);

            Assert.Equal(DownloadManager.DownloadEvent.DownloadCompleted, resumed.End.Task.Result.DownloadEvent);
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "data", "level.pak")), File.ReadAllBytes(Path.Combine(dest, "data", "level.pak")));
            Assert.Equal(new[] { "bytes=12291-19999", "bytes=8194-12290" }, ranges());
        }

        [Fact]
        public void A_file_changed_after_publishing_fails_its_md5_check()
        {
            string appId = "dl-bad-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (listener, _, dest) = Download(appId, source => File.WriteAllText(Path.Combine(source, "readme.txt"), "HELLO " + appId));

            var end = listener.End.Task.Result;
            Assert.Equal(DownloadManager.DownloadEvent.DownloadTerminatedError, end.DownloadEvent);
            Assert.Equal(DownloadManager.DownloadStatus.IncorrectFileHashError, end.EventOperationResult.Status);
            Assert.False(DownloadManager.GetInstance().IsDownloading);
        }
        [Fact]
        public void A_sha256_listed_file_already_in_place_counts_as_downloaded()
        {
            string dir = Path.Combine(_root, "sha");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            var item = new DownloadManager.FileItem
            {
                RelPath = "a.txt",
                Size = 5,
                Hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("hello"))).ToLowerInvariant(),
                HashAlgorithm = DownloadManager.HashAlgorithm.SHA256
            };

            Assert.True(DownloadManager.Utils.UpdateFileItemsDownloadStatus(new List<DownloadManager.FileItem> { item }, dir, null, CancellationToken.None).Result.Success);
            Assert.True(item.IsDownloaded);
        }

        [Fact]
        public void A_resumed_download_replaces_a_file_left_longer_than_listed()
        {
            string appId = "dl-long-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (stopped, _, dest) = Download(appId, _ => StopAtHeldRange(appId));
            Assert.Equal(DownloadManager.DownloadEvent.DownloadCancelled, stopped.End.Task.Result.DownloadEvent);
            StandIn.Kind("store2-cdn-hold").TryRemove(appId, out _);
            File.WriteAllText(Path.Combine(dest, "readme.txt"), "hello " + appId + " and a stale tail");

            var (resumed, source, _) = Download(appId);

            Assert.Equal(DownloadManager.DownloadEvent.DownloadCompleted, resumed.End.Task.Result.DownloadEvent);
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, "readme.txt")), File.ReadAllBytes(Path.Combine(dest, "readme.txt")));
        }

        [Fact]
        public void A_resumed_job_does_not_fetch_an_app_it_already_finished()
        {
            var (id, token) = CommerceStandIn.NewAccount();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string app1 = "dl-one-" + tag, app2 = "dl-two-" + tag;
            var infos = new List<DownloadManager.DownloadInfo>();
            foreach (string appId in new[] { app1, app2 })
            {
                string source = Path.Combine(_root, appId + "-src");
                Directory.CreateDirectory(source);
                File.WriteAllBytes(Path.Combine(source, "level.pak"), Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray());
                StandIn.PublishApp(appId, source);
                string dest = Path.Combine(_root, appId + "-dest");
                Directory.CreateDirectory(dest);
                infos.Add(new DownloadManager.DownloadInfo(appId, "1.0", DownloadManager.AppBranch.Production, dest, null, 0, true));
            }
            StandIn.Kind("store2-owned")[id] = new JsonObject { [app1] = true, [app2] = true };
            var manager = DownloadManager.GetInstance();
            var first = new Listener { DownloadId = DownloadManager.Utils.CreateDownloadId(infos).RetValue };
            manager.AddEventListener(first);
            StopAtHeldRange(app2);
            manager.StartDownload(id, token, infos);
            Assert.True(first.End.Task.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(DownloadManager.DownloadEvent.DownloadCancelled, first.End.Task.Result.DownloadEvent);

            // The finished app is withdrawn from the store; the resumed job must not need it again.
            StandIn.Kind("store2-cdn-hold").TryRemove(app2, out _);
            StandIn.Kind("store2-app").TryRemove(app1, out _);
            var second = new Listener { DownloadId = first.DownloadId };
            manager.AddEventListener(second);
            manager.StartDownload(id, token, infos);
            Assert.True(second.End.Task.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal(DownloadManager.DownloadEvent.DownloadCompleted, second.End.Task.Result.DownloadEvent);
        }
    }
}
