using System;

namespace quateNia.Utilities
{
    /// <summary>
    /// Converts between byte arrays and strings of hex digits.
    /// </summary>
    public class HexEncoding
    {
        /// <summary>
        /// Converts the bytes to a string of two upper-case hex digits per byte.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns></returns>
        public static string ToString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Converts a string of hex digits to bytes, one byte per pair of digits.
        /// </summary>
        /// <param name="hexString">The hex digits.</param>
        /// <param name="byteCount">The number of bytes.</param>
        /// <returns></returns>
        public static byte[] GetBytes(string hexString, out int byteCount)
        {
            byteCount = hexString.Length / 2;
            byte[] bytes = new byte[byteCount];
            for (int i = 0; i < byteCount; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
