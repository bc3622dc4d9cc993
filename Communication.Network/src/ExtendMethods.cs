/*
 * Byte helpers for the wire protocol: joining and slicing arrays, and turning ushort and uint
 * values into and out of big-endian bytes whatever the host order. Endian reverses the array it is
 * given in place, so callers pass it fresh arrays from BitConverter or a copy.
 */
using System;

namespace Communication.Network
{
    static class ExtendMethods
    {
        public static byte[] Concat(this byte[] array, byte[] append)
        {
            var result = new byte[array.Length + append.Length];
            System.Array.Copy(array, 0, result, 0, array.Length);
            System.Array.Copy(append, 0, result, array.Length, append.Length);
            return result;
        }
        /// <summary>
        /// Copies from index to the end; an index equal to Length gives an empty array.
        /// </summary>
        public static byte[] ToArray(this byte[] data, int index)
        {
            var result = new byte[data.Length - index];
            System.Array.Copy(data, index, result, 0, result.Length);
            return result;
        }
        public static byte[] ToArray(this byte[] data, int index, int size)
        {
            var result = new byte[size];
            Array.Copy(data, index, result, 0, size);
            return result;
        }
        /// <summary>
        /// Yields big-endian bytes on any host, e.g. 0x1234 becomes {0x12, 0x34}.
        /// </summary>
        public static byte[] ToArray(this ushort value)
        {
            return Endian(BitConverter.GetBytes(value), false);
        }
        public static byte[] ToArray(this uint value)
        {
            return Endian(BitConverter.GetBytes(value), false);
        }

        /// <summary>
        /// Reads the two bytes at start as big-endian from a copy, so data is left untouched.
        /// </summary>
        public static ushort ToUInt16(this byte[] data, int start)
        {
            return BitConverter.ToUInt16(Endian(data.ToArray(start, 2), false), 0);
        }
        private static byte[] Endian(byte[] data, bool isLittleEndian)
        {
            // BitConverter.IsLittleEndian true 则为小端 false 则为大端
            // isLittleEndian 参数的值true 为小段 false 为大段
            return Endian(data, 0, data.Length, isLittleEndian);
        }
        /// <summary>
        /// Reverses only when the host order differs from the requested one, so on a little-endian
        /// host a big-endian request flips the bytes and a little-endian request leaves them; the
        /// same array is returned.
        /// </summary>
        private static byte[] Endian(byte[] data, int start, int count, bool isLittleEndian)
        {
            if (BitConverter.IsLittleEndian != isLittleEndian)
            {
                Array.Reverse(data, start, count);
            }
            return data;
        }
    }
}
