using System;
using System.Windows.Data;

namespace AnybusConfig.Model
{
    /// <summary>
    /// The 32-bit counterpart shows eight hex digits. No ushort case is present, so ushort values
    /// are returned unchanged.
    /// </summary>
    internal class DWordHexStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            switch (value)
            {
                case long lval:
                    {
                        // The cast keeps only the low 32 bits of the long.
                        var val = (uint)lval;
                        var result = string.Format("0x{0:X8}", val);
                        return result;
                    }

                case int ival:
                    {
                        var val = (uint)ival;
                        var result = string.Format("0x{0:X8}", val);
                        return result;
                    }

                case uint uival:
                    {
                        var result = string.Format("0x{0:X8}", uival);
                        return result;
                    }

                case short sval:
                    {
                        // A short is sign-extended, so -1 shows as "0xFFFFFFFF".
                        var val = (uint)sval;
                        var result = string.Format("0x{0:X8}", val);
                        return result;
                    }

                case byte bval:
                    {
                        var val = (uint)bval;
                        var result = string.Format("0x{0:X8}", val);
                        return result;
                    }

                default:
                    return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            switch (value)
            {
                case string sval:
                    {
                        // Parsing accepts an optional "0x" prefix. Values above 0xFFFFFFFF throw
                        // OverflowException, and the result is always a uint.
                        var result = System.Convert.ToUInt32(sval, 16);
                        return result;
                    }
                default:
                    return value;
            }
        }
    }
}
