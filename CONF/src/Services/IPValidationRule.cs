/*
 * Binding validation rule that accepts any text IPAddress.TryParse can read, IPv4 or IPv6. The
 * value must not be null, because ToString is called on it.
 */
namespace CONF.Services
{
    using System.Globalization;
    using System.Net;
    using System.Windows.Controls;

    public class IPValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            IPAddress address;
            if (IPAddress.TryParse(value.ToString(), out address))
            {
                return new ValidationResult(true, null);
            }
            return new ValidationResult(false, "the ip address is invalid");
        }
    }
}
