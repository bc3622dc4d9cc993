/*
 * Small helpers: a short uppercase MD5 tag of a string, in-place byte-order reversal of fixed-size
 * values, and a check of the UI culture.
 */
namespace CONF.Services
{
    using System;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows;

    public static class Utils
    {
        /// <summary>
        /// Hashes the UTF-8 bytes and keeps only the first 4 of the 16 digest bytes, giving eight
        /// uppercase hex characters.
        /// </summary>
        public static string ComputeMd5(string value)
        {
            using (MD5 md = MD5.Create())
            {
                byte[] bytes = md.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < 4; i++)
                {
                    builder.Append(bytes[i].ToString("x2").ToString().ToUpper());
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// On little-endian machines, reverses each size_of_type-byte group in place; a size of 0
        /// changes nothing. Example: 6 bytes with size 4 reverses bytes 0 to 3, then the short
        /// tail, bytes 4 to 5.
        /// </summary>
        public static void EndianHandle(byte[] array, int size_of_type)
        {
            if (size_of_type != 0)
            {
                for (int i = 0; i < array.Length; i += size_of_type)
                {
                    if (BitConverter.IsLittleEndian)
                    {
                        int length = size_of_type;
                        if ((i + length) >= array.Length)
                        {
                            length = array.Length - i;
                        }
                        Array.Reverse(array, i, length);
                    }
                }
            }
        }

        public static void EndianHandle(byte[] array, int index, int count, int size_of_type)
        {
            if (size_of_type != 0)
            {
                for (int i = index; i < (index + count); i += size_of_type)
                {
                    if (BitConverter.IsLittleEndian)
                    {
                        int length = size_of_type;
                        // The group is clamped at the array end, not at index plus count. So index
                        // 0, count 6 and size 4 in a 10-byte array reverses bytes 0 to 3 and then
                        // 4 to 7.
                        if ((i + length) >= array.Length)
                        {
                            length = array.Length - i;
                        }
                        Array.Reverse(array, i, length);
                    }
                }
            }
        }

        public static bool IsEnglish()
        {
            // Reads the UI culture of the main window's dispatcher thread, so MainWindow must
            // already exist.
            return Application.Current.MainWindow.Dispatcher.Thread.CurrentUICulture.Name == "en-US";
        }
    }
}
