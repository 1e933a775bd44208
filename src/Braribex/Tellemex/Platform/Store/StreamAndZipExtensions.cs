/*
 * Small helpers for the store code: a progress reporter that calls back at once, stream copies
 * that can pause and report progress, and zip extraction that can overwrite existing files. The
 * copy methods read fixed-size chunks and, when asked, pause after each buffer's worth of data.
 */
#region

using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Braribex.Vita.Core.Diagnostics;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Net;
using Braribex.Vita.Core.Runtime;
using Braribex.Vita.Core.Storage;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;

#endregion

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, Report calls the callback directly on the reporting thread,
    /// without posting to a SynchronizationContext.
    /// </summary>
    internal sealed class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> _callback;

        public SynchronousProgress(Action<T> callback) =>
            _callback = callback;

        void IProgress<T>.Report(T data) =>
            _callback.Invoke(data);
    }

    internal static class StreamExtensions
    {
        /// <summary>
        /// Copies until Read returns 0. When sleepIntervalMs is positive, it pauses once at least
        /// bufferSize bytes have passed since the last pause. For example, with bufferSize 8192 and
        /// two reads of 5000, the pause follows the second write and the count resets to 0,
        /// dropping the extra 1808.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination, CancellationToken cancellationToken, int sleepIntervalMs, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            var totalNumberOfBytesRead = 0L;
            int numberOfBytesRead;
            while ((numberOfBytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, numberOfBytesRead);
                // Checked after each write, so a cancelled copy leaves the chunk just read in the
                // destination.
                cancellationToken.ThrowIfCancellationRequested();

                if (sleepIntervalMs <= 0)
                {
                    continue;
                }

                totalNumberOfBytesRead += numberOfBytesRead;
                if (totalNumberOfBytesRead < bufferSize)
                {
                    continue;
                }

                totalNumberOfBytesRead = 0L;
                // A predicate that is always false makes SpinUntil wait out the full timeout.
                System.Threading.SpinWait.SpinUntil(() => false, sleepIntervalMs);
            }
        }

        /// <summary>
        /// Reports byte counts since the previous report, not running totals, so the reports add up
        /// to the bytes copied. Reports and any pause come after each bufferSize or more bytes, and
        /// the remainder is reported after the loop.
        /// </summary>
        public static void CopyTo(this Stream source, Stream destination, IProgress<long> progress, CancellationToken cancellationToken, int sleepIntervalMs, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            var totalNumberOfBytesRead = 0L;
            int numberOfBytesRead;
            while ((numberOfBytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, numberOfBytesRead);
                cancellationToken.ThrowIfCancellationRequested();

                totalNumberOfBytesRead += numberOfBytesRead;
                if (totalNumberOfBytesRead < bufferSize)
                {
                    continue;
                }

                progress?.Report(totalNumberOfBytesRead);
                totalNumberOfBytesRead = 0L;

                if (sleepIntervalMs > 0)
                {
                    System.Threading.SpinWait.SpinUntil(() => false, sleepIntervalMs);
                }
            }

            if (totalNumberOfBytesRead > 0L) {
                progress?.Report(totalNumberOfBytesRead);
            }
        }
    }

    internal static class ZipArchiveExtensions
    {
        /// <summary>
        /// With overwrite false, this defers to the framework extraction, which doesn't replace
        /// existing files.
        /// </summary>
        public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName, bool overwrite)
        {
            if (!overwrite)
            {
                ZipFileExtensions.ExtractToDirectory(archive, destinationDirectoryName);
                return;
            }

            var destinationFullPath = Path.GetFullPath(string.IsNullOrEmpty(destinationDirectoryName) ? Directory.GetCurrentDirectory() : destinationDirectoryName);
            // The trailing separator stops the prefix check below from accepting a sibling folder
            // such as out2 when the destination is out.
            if (!destinationFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destinationFullPath += Path.DirectorySeparatorChar;
            }

            foreach (var file in archive.Entries)
            {
                var completeFileName = Path.GetFullPath(Path.Combine(destinationFullPath, file.FullName));
                // An entry that resolves outside the destination throws IOException, and entries
                // already extracted stay on disk.
                if (!completeFileName.StartsWith(destinationFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Extracting zip entry would result in a file outside the destination directory: " + file.FullName);
                }
                var directory = Path.GetDirectoryName(completeFileName);
                Directory.CreateDirectory(directory);

                // Entries with an empty Name are directory entries, and creating their folder
                // above is all they need.
                if (string.IsNullOrEmpty(file.Name))
                {
                    continue;
                }

                file.ExtractToFile(completeFileName, true);
            }
        }
    }
}
