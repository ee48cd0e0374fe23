// Stand-in for the maker's UtilsCryptography library. The maker's cipher is unknown: Decrypt only
// reverses a base64 encoding to UTF-8 text.
using System;
using System.Text;

namespace UtilsCryptography
{
    public static class CryptoProvider
    {
        public static string Decrypt(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
