/*
 * Validates a value by asking the attached IDataValidation item for its verdict and error text.
 * With no item set, every value passes, as it does until DataValidationBehavior assigns one.
 */
using System.Windows;
using System.Windows.Controls;

namespace CONF
{
    public class RangeValidationRule : ValidationRule
    {
        public IDataValidation DataItem { get; set; }
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (DataItem != null)
            {
                string error;
                var b = DataItem.Validate(value, out error);
                return new ValidationResult(b, error);
            }
            else
                return new ValidationResult(true, null);
        }
    }
}
