using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Vita.Core.Crypto
{
    public class Md5
    {
        private static readonly Md5 Instance = new Md5();

        private Md5()
        {
        }

        public static Md5 GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 text.
        /// </summary>
        public string GenerateInHex(string s)
        {
            return Util.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s)));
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
                return await MD5.HashDataAsync(stream, ct).ConfigureAwait(false);
            }
        }
    }
}
