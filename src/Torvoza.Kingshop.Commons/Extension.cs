/*
 * Hashes the UTF-8 bytes of a string with MD5 and returns 32 uppercase hex digits. Null hashes the
 * same as the empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class Extension
    {
        /// <summary>UTF-8 字节的 MD5 (32 位大写十六进制)</summary>
        public static string ToMD5(this string value)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
            StringBuilder sb = new StringBuilder();
            // X2 writes two digits per byte and keeps leading zeros.
            foreach (byte b in hash) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
