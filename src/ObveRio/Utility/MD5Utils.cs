/*
 * Computes MD5 digests in two forms: a file's hash as Base64 and an ASCII string's hash as
 * uppercase hex. File hashing tries the platform MD5 first and, if that throws, streams the file
 * through the BouncyCastle digest instead. Both methods swallow exceptions and return an empty
 * string on failure.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace ObveRio.Utility
{
    class MD5Utils
    {
        public static string GetFileMD5(string filePath)
        {
            string md5 = "";
            try
            {
                // A missing file returns the empty string without trying the fallback.
                if (File.Exists(filePath))
                {
                    using (var md5Alg = MD5.Create())
                    {
                        using (var stream = File.OpenRead(filePath))
                        {
                            md5 = Convert.ToBase64String(md5Alg.ComputeHash(stream));
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                try
                {
                    // Runs only when the platform path throws, and reads the file in 128 KB chunks
                    // so it never has to fit in memory at once.
                    MD5Digest digest = new MD5Digest();
                    var md5Value = new byte[digest.GetDigestSize()];

                    using (FileStream stream = System.IO.File.OpenRead(filePath))
                    {
                        var buffer = new byte[1024 * 128];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            digest.BlockUpdate(buffer, 0, read);
                        }
                        // The digest is 16 bytes for MD5, so the Base64 result is 24 characters.
                        digest.DoFinal(md5Value, 0);

                        md5 = Convert.ToBase64String(md5Value);
                    }
                }
                catch (Exception e1)
                {
                }
            }
            return md5;
        }

        public static string GetMD5HashHexString(string raw)
        {
            string Md5HashHexString = "";
            try
            {
                // ASCII encoding turns each non-ASCII character into '?', so strings that differ
                // only in those characters hash the same.
                byte[] bytes = Encoding.ASCII.GetBytes(raw);

                MD5Digest digest = new MD5Digest();
                digest.BlockUpdate(bytes, 0, bytes.Length);
                byte[] Md5Hash = new byte[digest.GetDigestSize()];
                digest.DoFinal(Md5Hash, 0);
                
                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < Md5Hash.Length; i++)
                {
                    // X2 writes each byte as two uppercase hex digits, for example 0x0A as "0A",
                    // so 16 bytes give 32 characters.
                    sb.Append(Md5Hash[i].ToString("X2"));
                }
                Md5HashHexString = sb.ToString();
                
            }
            catch (Exception ex)
            {
            }
            // The result stays empty if encoding or hashing throws, for example when raw is null.
            return Md5HashHexString;
        }
    }
}
