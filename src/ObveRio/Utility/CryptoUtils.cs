/*
 * Encrypts and decrypts data with a Rijndael cipher whose key and IV both come from a password. It
 * works either in one shot on byte arrays or through CryptoStream wrappers. Every path goes
 * through SetKey, so data encrypted by any method here decrypts through any other given the same
 * password. The byte-array methods push input through a write-mode CryptoStream into a
 * MemoryStream. The nested stream classes instead pass a transform built by CreateEncryptor or
 * CreateDecryptor to the CryptoStream base constructor.
 */
using System.IO;
using System.Security.Cryptography;

namespace ObveRio.Utility
{
    public class CryptoUtils
    {
        public static byte[] Encrypt(byte[] plain, string password)
        {
            using (var rijndael = Rijndael.Create())
            {
                SetKey(rijndael, password);
                using (var stream = new MemoryStream())
                {
                    using (var cs = new CryptoStream(stream, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(plain, 0, plain.Length);
                    }
                    // Disposing the CryptoStream at the end of the inner block writes the final
                    // padded block, so ToArray has to run after that block and not inside it.
                    return stream.ToArray();
                }
            }
        }

        public static byte[] Decrypt(byte[] cipher, string password)
        {
            using (var rijndael = Rijndael.Create())
            {
                SetKey(rijndael, password);
                using (var stream = new MemoryStream())
                {
                    using (var cs = new CryptoStream(stream, rijndael.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipher, 0, cipher.Length);
                    }
                    // As in Encrypt, the last block is only written, and its padding removed, when
                    // the CryptoStream is disposed, so the result is read after the inner using
                    // closes.
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Decrypts while reading from the wrapped ciphertext stream; it is set up the same way as
        /// DecryptStream.
        /// </summary>
        public class DecryptInputStream : CryptoStream
        {
            public DecryptInputStream(Stream stream, string password) : base(stream,
                CreateDecryptor(password), CryptoStreamMode.Read)
            {
            }
        }

        /// <summary>
        /// Bytes written here reach the wrapped stream encrypted; the last block only appears once
        /// this stream is disposed or FlushFinalBlock is called.
        /// </summary>
        public class EncryptStream : CryptoStream
        {
            public EncryptStream(Stream stream, string password) : base(stream, CreateEncryptor(password),
                CryptoStreamMode.Write)
            {
            }
        }

        public class DecryptStream : CryptoStream
        {
            public DecryptStream(Stream stream, string password) : base(stream, CreateDecryptor(password),
                CryptoStreamMode.Read)
            {
            }
        }

        /// <summary>
        /// Returns a decrypting transform keyed from the password, for callers that build their own
        /// CryptoStream.
        /// </summary>
        public static ICryptoTransform CreateDecryptor(string password)
        {
            var rijndael = Rijndael.Create();
            SetKey(rijndael, password);
            return rijndael.CreateDecryptor();
        }

        public static ICryptoTransform CreateEncryptor(string password)
        {
            var rijndael = Rijndael.Create();
            SetKey(rijndael, password);
            return rijndael.CreateEncryptor();
        }

        private static readonly byte[] SALT = {1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        /// <summary>
        /// Takes 48 bytes from one derivation stream: the first 32 form the key and the next 16 the
        /// IV. Each GetBytes call continues where the previous one ended, so swapping the two calls
        /// changes both values.
        /// </summary>
        private static void SetKey(Rijndael rijndael, string password)
        {
            var derived = new Rfc2898DeriveBytes(password, SALT);
            rijndael.Key = derived.GetBytes(32);
            rijndael.IV = derived.GetBytes(16);
        }
    }
}
