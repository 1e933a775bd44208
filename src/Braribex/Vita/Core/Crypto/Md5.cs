/*
 * Computes MD5 digests from one shared instance, either of a UTF-8 string directly or of a file
 * through the FileHash base.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Braribex.Vita.Core.Crypto
{
    public class Md5 : FileHash
    {
        private static readonly Md5 Instance = new Md5();

        public static Md5 GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 text.
        /// </summary>
        public string GenerateInHex(string s)
        {
            // A null string throws from Encoding.GetBytes, and nothing is caught here.
            return Util.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s)));
        }

        protected override ValueTask<byte[]> OnHashAsync(Stream stream, CancellationToken ct)
        {
            return MD5.HashDataAsync(stream, ct);
        }
    }
}
