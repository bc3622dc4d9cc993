/*
 * Shows integer values as "0x" plus four uppercase hex digits, and parses edited text back to
 * ushort when a binding writes to its source. Each handled type is first cast to ushort, keeping
 * only the low 16 bits. Anything else, including null, passes through unchanged.
 */
using System;
using System.Windows.Data;

namespace AnybusConfig.Model
{
    internal class WordHexStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            switch (value)
            {
                case long lval:
                    {
                        // Unchecked truncation drops the high bits, so 70000 shows as 0x1170.
                        var val = (ushort)lval;
                        return string.Format("0x{0:X4}", val);
                    }

                case int ival:
                    {
                        var val = (ushort)ival;
                        return string.Format("0x{0:X4}", val);
                    }

                case short sval:
                    {
                        // Negative values keep their two's-complement bits, so short -1 shows as
                        // 0xFFFF.
                        var val = (ushort)sval;
                        return string.Format("0x{0:X4}", val);
                    }

                case ushort usval:
                    {
                        return string.Format("0x{0:X4}", usval);
                    }

                case byte bval:
                    {
                        var val = (ushort)bval;
                        return string.Format("0x{0:X4}", val);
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
                        // a ushort whatever targetType is. Non-hex text throws FormatException and
                        // values above 0xFFFF throw OverflowException.
                        return System.Convert.ToUInt16(sval, 16);
                    }
                default:
                    return value;
            }
        }
    }
}
