using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

// In Runtime, not Crypto: both callers (Orbit/Client.cs, Store/DefaultContentKeyManagerFactory.cs)
// import Braribex.Vita.Core.Runtime, and Orbit/Client.cs imports no Crypto.
namespace Braribex.Vita.Core.Runtime
{
    public static class PEMKeyLoader
    {
        /// <summary>
        /// Builds an RSA public key from a SubjectPublicKeyInfo, as PEM or bare base64.
        /// </summary>
        public static RSACryptoServiceProvider CryptoServiceProviderFromPublicKeyInfo(string key)
        {
            var base64 = Regex.Replace(Regex.Replace(key, "-----[^-]+-----", string.Empty), @"\s", string.Empty);
            using (var rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
                var provider = new RSACryptoServiceProvider();
                provider.ImportParameters(rsa.ExportParameters(false));
                return provider;
            }
        }
    }
}
