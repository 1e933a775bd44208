/*
 * Hands out one shared Aes helper that encrypts and decrypts byte arrays with a key derived from a
 * string. The helper keeps no cipher state between calls, because each call builds its own cipher
 * object from the key and disposes it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Braribex.Vita.Core.Crypto
{
    public class AesFactory
    {
        private static readonly AesFactory Instance = new AesFactory();

        private readonly Aes _aes = new Aes();

        private AesFactory()
        {
        }

        public static AesFactory GetInstance()
        {
            return Instance;
        }

        public Aes Get()
        {
            return _aes;
        }

        /// <summary>
        /// AES-256-CBC with PKCS7 padding; the key is the SHA-256 of the UTF-8 key string and a
        /// random IV leads the cipher text. Failures give null.
        /// </summary>
        public class Aes
        {
            private const int IvLength = 16;

            public byte[] Encrypt(byte[] data, string key)
            {
                try
                {
                    using (var aes = Create(key))
                    {
                        // A fresh random IV on every call makes equal plaintexts encrypt
                        // differently. The output is the IV followed by the cipher text, so 20
                        // bytes of data become 16 + 32 = 48 bytes after padding.
                        aes.GenerateIV();
                        var cipher = aes.EncryptCbc(data, aes.IV);
                        var result = new byte[IvLength + cipher.Length];
                        Buffer.BlockCopy(aes.IV, 0, result, 0, IvLength);
                        Buffer.BlockCopy(cipher, 0, result, IvLength, cipher.Length);
                        return result;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            public byte[] Decrypt(byte[] data, string key)
            {
                try
                {
                    using (var aes = Create(key))
                    {
                        // Expects the layout Encrypt writes: the first 16 bytes are the IV and the
                        // rest is cipher text. A wrong key, bad padding or input shorter than 16
                        // bytes throws, and so returns null.
                        return aes.DecryptCbc(data.AsSpan(IvLength), data.AsSpan(0, IvLength));
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            private static System.Security.Cryptography.Aes Create(string key)
            {
                var aes = System.Security.Cryptography.Aes.Create();
                // SHA-256 always yields 32 bytes, so any key string gives an AES-256 key. A null
                // key throws, which ends as null.
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                return aes;
            }
        }
    }
}
