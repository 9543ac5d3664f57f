/*
 * WPF validation rule that accepts a value whose string form passes IsValidEmailAddress, or, when
 * IsOptional is set, a null or empty value.
 */
using System.ComponentModel.Design;
using System.Globalization;
using System.Windows.Controls;

using ZalnoRia.Core;

using FENDANIA.Models.Shared;

namespace FENDANIA.App.UI.Validation;

public class EmailValidationRule: ValidationRule
{
	public bool IsOptional { get; set; }

	public override ValidationResult Validate(object value, CultureInfo cultureInfo)
	{
		if (String.IsNullOrEmpty(value?.ToString()) && IsOptional)
		{
			return new ValidationResult(true, null);
		}

		// A null value makes the comparison false, so it fails here; whitespace-only text also
		// reaches this check.
		return !(value?.ToString().IsValidEmailAddress() == true) ?
			new ValidationResult(false, "Valid e-mail address is required.") :
			ValidationResult.ValidResult;
	}
}
