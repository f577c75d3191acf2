// Stand-in for the AESCore library (the web API's token cipher), which can't be had here.
// Real AES-256-CBC from System.Security.Cryptography. The key is the setting CENTRAL_AES_KEY
// (environment, any text, hashed to 32 bytes); without it a random key is made when the process
// starts, so tokens then end with the process.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AESCore
{
    public static class AesLib
    {
        private static readonly byte[] _key = Environment.GetEnvironmentVariable("CENTRAL_AES_KEY") is string s && s.Length > 0
            ? SHA256.HashData(Encoding.UTF8.GetBytes(s))
            : RandomNumberGenerator.GetBytes(32);

        public static string AESEncrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = _key;
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
                byte[] all = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, aes.IV.Length);
                return Convert.ToBase64String(all);
            }
        }

        /// <summary>
        /// The plain text, or "" when the text was not made by AESEncrypt with this key.
        /// </summary>
        public static string AESDEncrypt(string text)
        {
            try
            {
                byte[] all = Convert.FromBase64String(text);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = _key;
                    return Encoding.UTF8.GetString(aes.DecryptCbc(all.AsSpan(16), all.AsSpan(0, 16)));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
