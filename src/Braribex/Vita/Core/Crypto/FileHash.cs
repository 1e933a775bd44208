/*
 * Hashes a file's contents for its subclasses. HashAsync opens the file for reading, passes the
 * stream to the subclass's OnHashAsync and closes it once the digest is done. The two public
 * methods differ only in how they encode the digest.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Vita.Core.Crypto
{
    /// <summary>
    /// File hashing shared by Md5 and Sha256: hex (lowercase) or Base64 of the file's digest.
    /// </summary>
    public abstract class FileHash
    {
        protected abstract ValueTask<byte[]> OnHashAsync(Stream stream, CancellationToken ct);

        public async Task<string> GenerateInHexAsync(FileInfo file, CancellationToken ct)
        {
            return Util.Convert.ToHexString(await HashAsync(file, ct).ConfigureAwait(false));
        }

        public async Task<string> GenerateInBase64Async(FileInfo file, CancellationToken ct)
        {
            return Util.Convert.ToBase64String(await HashAsync(file, ct).ConfigureAwait(false));
        }

        private async Task<byte[]> HashAsync(FileInfo file, CancellationToken ct)
        {
            // A missing or unreadable file throws here, and the exception reaches the caller.
            using (var stream = file.OpenRead())
            {
                return await OnHashAsync(stream, ct).ConfigureAwait(false);
            }
        }
    }
}
