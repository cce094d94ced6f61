using System.Security.Cryptography;
using System.Text;

namespace ZendeVio.Core.Helpers
{
    /// <summary>
    /// Password hashing and random values for logins and file names: a password is stored as
    /// Hash = GetSHA256Hash(Salt + password), the salt being GetRandomNumber(6).
    /// </summary>
    public static class CryptographicHelper
    {
        /// <summary> SHA-256 of the UTF-8 text, as lower-case hex. </summary>
        public static string GetSHA256Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();
        }

        /// <summary> A string of the given number of random digits. </summary>
        public static string GetRandomNumber(int length)
        {
            return GetString(length, "0123456789");
        }

        /// <summary> A random string of letters and digits; lower-case letters only when isLower. </summary>
        public static string GetSpecificLengthRandomString(int length, bool isLower = false)
        {
            return GetString(length, isLower ? "abcdefghijklmnopqrstuvwxyz0123456789" : "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789");
        }

        private static string GetString(int length, string chars)
        {
            return new string(Enumerable.Range(0, length).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        }
    }
}
