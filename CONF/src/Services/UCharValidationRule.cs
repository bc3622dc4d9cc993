/*
 * Binding validation rule that passes text byte.TryParse reads as 0 to 255, so 256 or 1.5 fails.
 * The value must not be null.
 */
namespace CONF.Services
{
    using System.Globalization;
    using System.Windows.Controls;

    public class UCharValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            byte num;
            if (!byte.TryParse(value.ToString(), out num))
            {
                return new ValidationResult(false, "the input is invalid");
            }
            return new ValidationResult(true, null);
        }
    }
}
