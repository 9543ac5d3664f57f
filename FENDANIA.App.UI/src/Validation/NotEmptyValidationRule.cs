/*
 * WPF validation rule that rejects null, empty or whitespace-only values.
 */
using System.Globalization;
using System.Windows.Controls;

namespace FENDANIA.App.UI.Validation;

public class NotEmptyValidationRule: ValidationRule
{
	public override ValidationResult Validate(object value, CultureInfo cultureInfo)
	{
		// Null fails without an error message, while blank text gets "Field is required."
		if(value is null)
		{
			return new ValidationResult(false, null);
		}

		return string.IsNullOrWhiteSpace(value.ToString()) ?
			new ValidationResult(false, "Field is required.") :
			ValidationResult.ValidResult;
	}
}
