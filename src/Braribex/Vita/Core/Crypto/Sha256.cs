using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Vita.Core.Crypto
{
    public class Sha256
    {
        private static readonly Sha256 Instance = new Sha256();

        private Sha256()
        {
        }

        public static Sha256 GetInstance()
        {
            return Instance;
        }

        public async Task<string> GenerateInHexAsync(FileInfo file, CancellationToken ct)
        {
            return Util.Convert.ToHexString(await HashAsync(file, ct).ConfigureAwait(false));
        }

        public async Task<string> GenerateInBase64Async(FileInfo file, CancellationToken ct)
        {
            return Util.Convert.ToBase64String(await HashAsync(file, ct).ConfigureAwait(false));
        }

        private static async Task<byte[]> HashAsync(FileInfo file, CancellationToken ct)
        {
            using (var stream = file.OpenRead())
            {
                return await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            }
        }
    }
}
