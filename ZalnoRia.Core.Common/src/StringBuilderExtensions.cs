public static class StringBuilderExtensions
{
    /// <summary>
    /// Separates value with &amp;.
    /// </summary>
    public static void AppendField(this System.Text.StringBuilder builder, string fieldName, string value)
    {
        // The "&" is added only once the builder holds text, so the first field has none; values
        // are percent-encoded.
        if (builder.Length > 0)
        {
            builder.Append("&");
        }

        builder.Append(fieldName);
        builder.Append("=");
        builder.Append(Uri.EscapeDataString(value ?? string.Empty));
    }

    public static string ToHtml(this System.Text.StringBuilder sb)
    {
        return sb.ToString().Replace(Environment.NewLine, "<br/>");
    }
}
