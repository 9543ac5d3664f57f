/*
 * Emptiness checks for Guid and Guid?, plus helpers for Guid text. They pull a braced Guid out of
 * a longer string, check that text is a Guid, strip its braces, and build a key name by reordering
 * the hex digits. GetGuid and GetGuidKeyName both depend on IsValidGuid.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZalnoRia.Core;

public static class GuidExtensions
{
	public static bool IsEmpty(this Guid value)
	{
		return value == Guid.Empty;
	}

	public static bool IsNotEmpty(this Guid value)
	{
		return value != Guid.Empty;
	}

	public static bool IsEmpty([NotNullWhen(false)] this Guid? value)
	{
		// A null value counts as empty, because GetValueOrDefault returns Guid.Empty.
		return value.GetValueOrDefault() == Guid.Empty;
	}

	public static bool IsNotEmpty([NotNullWhen(true)] this Guid? value)
	{
		return value.GetValueOrDefault() != Guid.Empty;
	}


	public static string GetGuid(this string value)
	{
		// This calls the IEnumerable<char> IsEmpty, so null, empty and whitespace-only strings all
		// return an empty string.
		if (value.IsEmpty())
			return string.Empty;

		// Uses the last '{' and the last '}'. The braced text is returned with its braces only if
		// it is a valid Guid.
		int start = value.LastIndexOf('{');
		int end = value.LastIndexOf('}');
		if (start != -1 && end > start)
		{
			string result = value.Substring(start, end - start + 1);
			if (result.IsValidGuid())
			{
				return result;
			}
		}

		return string.Empty;
	}

	public static bool IsValidGuid(this string guidText)
	{
		if (string.IsNullOrWhiteSpace(guidText))
			return false;

		guidText = guidText.Trim();
		if (!guidText.StartsWith('{'))
			guidText = "{" + guidText;

		if (!guidText.EndsWith('}'))
			guidText = guidText + "}";

		bool isValidGuid = false;

		// After any missing braces are added, 38 characters means 32 hex digits, 4 hyphens and 2
		// braces, so only the hyphenated form can pass.
		if (guidText.Length == 38)
		{
			isValidGuid = Guid.TryParse(guidText, out Guid result);
		}

		return isValidGuid;
	}

	public static string ToGuidFormat(this string value)
	{
		if (string.IsNullOrEmpty(value))
			return string.Empty;

		value = value.Trim();
		// Removes at most one brace from each end.
		if (value.StartsWith('{'))
			value = value[1..];

		if (value.EndsWith('}'))
			value = value[0..^1];

		return value;
	}

	public static string GetGuidKeyName(this string value)
	{
		string guidString = value.Trim();
		if (guidString.IsValidGuid() == false)
			return string.Empty;

		string[] guidTokens = guidString.Replace("{", string.Empty).Replace("}", string.Empty).Split('-');

		var cid = new System.Text.StringBuilder();
		// The first three groups are reversed, and each pair of characters in the last two groups
		// is swapped. For example, {12345678-9ABC-DEF0-1234-56789ABCDEF0} gives
		// 87654321CBA90FED21436587A9CBED0F.
		for (int i = 0; i < 3; i++)
		{
			// String.Reverse yields an IEnumerable<char>, so it is turned into a char array before
			// its characters go into the key.
			cid.Append(guidTokens[i].Reverse().ToArray());
		}

		for (int i = 3; i <= 4; i++)
		{
			for (int j = 0; j < guidTokens[i].Length - 1; j += 2)
			{
				cid.Append(guidTokens[i][j + 1]);
				cid.Append(guidTokens[i][j]);
			}
		}

		return cid.ToString();
	}
}
