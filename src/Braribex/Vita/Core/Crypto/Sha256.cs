/*
 * Supplies SHA-256 to FileHash, so its hex and Base64 methods hash files with SHA-256 from one
 * shared instance.
 */
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Vita.Core.Crypto
{
    public class Sha256 : FileHash
    {
        private static readonly Sha256 Instance = new Sha256();

        public static Sha256 GetInstance()
        {
            return Instance;
        }

        protected override ValueTask<byte[]> OnHashAsync(Stream stream, CancellationToken ct)
        {
            return SHA256.HashDataAsync(stream, ct);
        }
    }
}
