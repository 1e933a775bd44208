/*
 * Gives, from one shared instance, the SHA-1 digest of a UTF-8 string as hex text; unlike Md5 and
 * Sha256, it does not hash files.
 */
using System.Security.Cryptography;
using System.Text;

namespace Braribex.Vita.Core.Crypto
{
    public class Sha1
    {
        private static readonly Sha1 Instance = new Sha1();

        private Sha1()
        {
        }

        public static Sha1 GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Lowercase hex SHA-1 of the UTF-8 text.
        /// </summary>
        public string GenerateInHex(string s)
        {
            return Util.Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s)));
        }
    }
}
