using System;
using System.Text;

namespace ZalnoRia.Core;

public static class StringBuilderExtensions
{
    /// <summary>
    /// Appends a value to a StringBuilder with an '=' sign separator. Also
    /// appends a '&amp;' if the string builder already contains any data.
    /// </summary>
    /// <param name="builder"></param>
    /// <param name="fieldName"></param>
    /// <param name="value"></param>
    public static void AppendField(this StringBuilder builder, string fieldName, string value)
    {
        // The value is percent-encoded, so characters like & or = inside it do not change how the
        // result reads.
        if (builder.Length > 0)
            builder.Append('&');

        builder.Append(fieldName);
        builder.Append('=');
        builder.Append(Uri.EscapeDataString(value ?? string.Empty));
    }
    /// <summary>
    /// Sets the content as HTML by replacing line breaks with HTML breaks
    /// </summary>
    public static string ToHtml(this StringBuilder sb) => sb.ToString().Replace(Environment.NewLine, "<br/>");
}
