/*
 * Accepts a value whose text parses as an unsigned integer from 0 to 247. Larger numbers get "out
 * of range", and text that does not parse gets "the input is invalid".
 */
namespace CONF.Services
{
	using System.Windows.Controls;

	/// <summary>
	///这是一个IN0_247的输入验证规则
	/// </summary>
	public class IN0_247ValidationRule : ValidationRule
	{
		/// <summary>
		/// 校验方法，不符合规则，返回false，否则返回true
		/// </summary>
		/// <param name="value"></param>
		/// <param name="cultureInfo"></param>
		/// <returns></returns>
		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
		{
			uint i;
			if (uint.TryParse(value.ToString(), out i))
			{
				if ((i >= 0) && (i <= 247))
				{
					return new ValidationResult(true,null);
				}
				else
				{
					return new ValidationResult(false,"out of range");
				}
			}
			else
			{
				return new ValidationResult(false,"the input is invalid");
			}
		}
	}
}
