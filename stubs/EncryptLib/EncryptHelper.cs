// Stand-in for the EncryptLib library. The request code is a reversible encoding (Base64 of the
// UTF-8 text). A register code can only be read with the maker's key, which is not here: so
// DecryptRegisterCode always refuses, no register code passes and the licence stays in force.
using System;
using System.Text;

namespace EncryptLib
{
    public static class EncryptHelper
    {
        public static string EncryRawCode(string rawCode)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(rawCode));
        }

        public static string DecryptRawCode(string encryptRawCode)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encryptRawCode));
        }

        public static string DecryptRegisterCode(string encryptRegisterCode)
        {
            throw new InvalidOperationException("The register code can't be checked: the maker's key is not here.");
        }
    }
}
