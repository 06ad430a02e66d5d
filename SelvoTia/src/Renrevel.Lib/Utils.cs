/*
 * Small helpers: a hex digest of a string or of bytes using the algorithm named by HASH_ALGO, a
 * check for NT 6 or later, and an HTML-style colour string.
 */
namespace Renrevel.Lib
{
    using System;
    using System.Drawing;
    using System.Security.Cryptography;
    using System.Text;

    public class Utils
    {
        public const string HASH_ALGO = "SHA1";

        /// <summary>
        /// the lowercase hex of the hash of the string's UTF-8 bytes.
        /// </summary>
        public static string Hash(string s)
        {
            return Hash(Encoding.UTF8.GetBytes(s));
        }

        public static string Hash(byte[] data)
        {
            using (HashAlgorithm algo = HashAlgorithm.Create(HASH_ALGO))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in algo.ComputeHash(data))
                {
                    // Each byte becomes two lowercase hex digits, so a 20-byte SHA1 digest becomes
                    // 40 characters.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Windows NT 6 (Vista) or later.
        /// </summary>
        public static bool IsVista()
        {
            OperatingSystem os = Environment.OSVersion;
            // Only the major version is compared, so 6.0, 6.1 and 10.0 all count as Vista or
            // later.
            return os.Platform == PlatformID.Win32NT && 6 <= os.Version.Major;
        }

        public static string ColorToHex(Color c)
        {
            // Alpha is dropped: Color.FromArgb(128, 255, 0, 16) gives "#ff0010".
            return string.Format("#{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B);
        }
    }
}
