/*
 * Converts an int to its four bytes, big-endian by default, or little-endian when isLittleEndian
 * is true.
 */
using System;
using System.Linq;
using System.Text;

namespace TransmitBase
{
    internal static class ExtendMethods
    {
        public static byte[] ToArray(this int value, bool isLittleEndian = false)
        {
            byte[] result = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian != isLittleEndian)
            {
                Array.Reverse(result);
            }

            return result;
        }
    }
}
