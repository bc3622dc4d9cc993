/*
 * Formats integer values as "0x" plus eight uppercase hex digits for display, and parses edited
 * text back to uint when a binding writes to its source. Each handled type is first cast to uint.
 * Anything else, including null, passes through unchanged.
 */
using System;
using System.Windows.Data;

namespace AnybusConfig.Model
{
    internal class DWordHexStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            switch (value)
            {
                case long lval:
                    {
                        // This unchecked cast keeps only the low 32 bits, so 0x100000001L shows as
                        // 0x00000001.
                        var val = (uint)lval;
                        return string.Format("0x{0:X8}", val);
                    }

                case int ival:
                    {
                        var val = (uint)ival;
                        return string.Format("0x{0:X8}", val);
                    }

                case uint uival:
                    {
                        return string.Format("0x{0:X8}", uival);
                    }

                case short sval:
                    {
                        // The sign is extended, so short -1 shows as 0xFFFFFFFF.
                        var val = (uint)sval;
                        return string.Format("0x{0:X8}", val);
                    }

                case byte bval:
                    {
                        var val = (uint)bval;
                        return string.Format("0x{0:X8}", val);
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
                        // Base-16 parsing accepts a 0x prefix, so displayed text converts back as
                        // a uint whatever targetType is. Non-hex text throws FormatException and
                        // values above 0xFFFFFFFF throw OverflowException.
                        return System.Convert.ToUInt32(sval, 16);
                    }
                default:
                    return value;
            }
        }
    }
}
