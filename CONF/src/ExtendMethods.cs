/*
 * Extension helpers that copy a byte range into a new array and turn text into a signed or
 * unsigned 32-bit integer.
 */
namespace CONF
{
    using System;

    internal static class ExtendMethods
    {
        public static byte[] ToArray(this byte[] data, int start, int size)
        {
            byte[] dest = new byte[size];
            Array.Copy(data, start, dest, 0, size);
            return dest;
        }

        public static int ToInt32(this string value)
        {
            // Null or empty text counts as zero. Other text goes to Convert, which throws on
            // non-numeric or out-of-range input.
            if (string.IsNullOrEmpty(value))
            {
                value = "0";
            }
            return Convert.ToInt32(value);
        }

        public static uint ToUInt32(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                value = "0";
            }
            return Convert.ToUInt32(value);
        }
    }
}
