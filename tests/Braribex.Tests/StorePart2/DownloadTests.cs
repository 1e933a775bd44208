using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Braribex.Stubs.WebServices;
using Braribex.Tellemex.Platform.Store;
using Xunit;

namespace Braribex.Tests.StorePart2
{
    public class DownloadTests
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "store2-download-" + Guid.NewGuid().ToString("N"));

        public DownloadTests()
        {
            // Files above 4 KB are fetched in range requests; read once when the source type loads.
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformStoreDownloadPlainHttpChunkSizeInBytes", "4096");
            DownloadManager.DownloadConfig.DownloadCacheFolder = Path.Combine(_root, "cache");
        }

        private sealed class Listener : IProgress<DownloadManager.EventInfo>, IProgress<DownloadManager.ProgressInfo>
        {
            public readonly TaskCompletionSource<DownloadManager.EventInfo> End = new TaskCompletionSource<DownloadManager.EventInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly ConcurrentQueue<DownloadManager.ProgressInfo> Progress = new ConcurrentQueue<DownloadManager.ProgressInfo>();
            public string DownloadId;

            public void Report(DownloadManager.EventInfo value)
            {
                if (value.DownloadId == DownloadId && (value.DownloadEvent == DownloadManager.DownloadEvent.DownloadCompleted || value.DownloadEvent == DownloadManager.DownloadEvent.DownloadTerminatedError))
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
            var (id, token) = Store2.NewAccount();
            string source = Path.Combine(_root, appId + "-src");
            string dest = Path.Combine(_root, appId + "-dest");
            Directory.CreateDirectory(Path.Combine(source, "data"));
            Directory.CreateDirectory(dest);
            File.WriteAllText(Path.Combine(source, "readme.txt"), "hello " + appId);
            File.WriteAllBytes(Path.Combine(source, "data", "level.pak"), Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllBytes(Path.Combine(source, "empty.cfg"), new byte[0]);
            StandIn.PublishStore2App(appId, source);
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
        public void A_file_changed_after_publishing_fails_its_md5_check()
        {
            string appId = "dl-bad-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var (listener, _, dest) = Download(appId, source => File.WriteAllText(Path.Combine(source, "readme.txt"), "HELLO " + appId));

            var end = listener.End.Task.Result;
            Assert.Equal(DownloadManager.DownloadEvent.DownloadTerminatedError, end.DownloadEvent);
            Assert.Equal(DownloadManager.DownloadStatus.IncorrectFileHashError, end.EventOperationResult.Status);
            Assert.False(DownloadManager.GetInstance().IsDownloading);
        }
    }
}
