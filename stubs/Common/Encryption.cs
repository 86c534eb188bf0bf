// Stand-in for the PELDEBEX.Utils.Common library (not available here): reversible encryption of
// settings values (AES, Base64 text).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PELDEBEX.Utils.Common
{
    public static class Encryption
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("PELDEBEX.Utils.Common.Encryption"));

        public static string EncryptRegistry(string value)
        {
            if (value == null)
            {
                return null;
            }

            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(value);
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                var data = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(data, 0);
                cipher.CopyTo(data, aes.IV.Length);
                return Convert.ToBase64String(data);
            }
        }

        public static string DecryptRegistry(string value)
        {
            if (value == null)
            {
                return null;
            }

            var data = Convert.FromBase64String(value);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
