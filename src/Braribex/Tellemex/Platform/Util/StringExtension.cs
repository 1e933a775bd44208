using System.Collections.Generic;
using System.Text;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Braribex.Vita.Core.Crypto;
using Braribex.Vita.Core.Runtime;

namespace Braribex.Tellemex.Platform.Util
{
    /// <summary>
    /// String extension class.
    /// </summary>
    internal static class StringExtension
    {
        /// <summary>
        /// AES 256 decrypt a HEX string from AES 256 encrypt a normal string and decode the result into a normal string.
        /// </summary>
        /// <param name="data">AES 256 encrypted HEX string</param>
        /// <returns>Decoded normal string</returns>
        public static string DecryptFromHex(this string data)
        {
            // Null input gives null output instead of an exception.
            if (data == null)
            {
                return null;
            }

            byte[] bytes = null;
            try
            {
                // A hex parse exception is logged and ends in a null result.
                bytes = Vita.Core.Util.Convert.FromHexString(data);
            }
            catch (System.Exception e)
            {
                Logger.GetInstance(typeof(StringExtension)).Error(e.ToString(), "DecryptFromHex");
            }

            if (bytes == null)
            {
                return null;
            }

            // Both directions pass the machine id as the key argument. Changing it here but not in
            // EncryptToHex breaks the round trip.
            var resultBytes = AesFactory.GetInstance().Get()
                .Decrypt(bytes, Vita.Core.Runtime.Platform.GetMachineId());
            if (resultBytes == null)
            {
                return null;
            }

            return Encoding.UTF8.GetString(resultBytes);
        }

        /// <summary>
        /// AES 256 encrypt a normal string into a HEX string after encoding it into UTF-8 string.
        /// </summary>
        /// <param name="data">Normal string</param>
        /// <returns>AES 256 encrpted HEX string of input</returns>
        public static string EncryptToHex(this string data)
        {
            if (data == null)
            {
                return null;
            }

            var bytes = Encoding.UTF8.GetBytes(data);
            var resultBytes = AesFactory.GetInstance().Get()
                .Encrypt(bytes, Vita.Core.Runtime.Platform.GetMachineId());
            if (resultBytes == null)
            {
                return null;
            }

            return Vita.Core.Util.Convert.ToHexString(resultBytes);
        }

        /// <summary>
        /// Generates SHA-1 hash string from inputs.
        /// </summary>
        /// <param name="data">Data to hash</param>
        /// <returns>
        /// SHA-1 hash string in HEX format.
        /// </returns>
        public static string GenerateChecksum(this IEnumerable<string> data)
        {
            // Null input returns an empty string, not the hash of an empty join. Items are joined
            // with "_", so ["a_b"] and ["a","b"] give the same checksum.
            return data == null ? string.Empty : Sha1.GetInstance().GenerateInHex(string.Join("_", data));
        }


        public static string Mask(this string data)
        {
            return Mask(data, 8);
        }

        /// <summary>
        /// Truncates rather than hides. Length 8 turns "1234567890" into "12345678", shorter input
        /// comes back whole, and a length of zero or less gives an empty string.
        /// </summary>
        public static string Mask(this string data, int length)
        {
            if (data == null)
            {
                return null;
            }

            if (length <= 0)
            {
                return string.Empty;
            }

            if (data.Length < length)
            {
                return data;
            }

            return data.Substring(0, length);
        }
    }
}
