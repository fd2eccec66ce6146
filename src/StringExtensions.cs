using System;
using System.Text;

namespace JalneTia
{
    // Base64 helpers that LantadexAPI uses on request and reply text
    public static class StringExtensions
    {
        // UTF-8 text to Base64
        public static string ToBase64String(this string aText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(aText));
        }

        // Base64 to UTF-8 text
        public static string FromBase64StringToString(this string aBase64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(aBase64));
        }

        // Base64 to bytes
        public static byte[] FromBase64ToBytes(this string aBase64)
        {
            return Convert.FromBase64String(aBase64);
        }
    }
}
