/*
 * Builds display text: it fills format strings, falling back to listing the arguments when
 * formatting fails, renders an exception and its inner chain as type, message and stack lines, and
 * turns byte counts and dates into short strings. GetFormattedException with a format joins the
 * filled text and the exception text with a blank line between them.
 */
using System;
using System.Text;

public static class FormatHelper
{
    public static string Format(string format, params object[] parameters)
    {
        var ret = format;
        try
        {
            if (parameters.IsEmpty())
            {
                return ret;
            }

            // With one argument and no "{0" placeholder, the argument is added on a new line, so
            // Format("Failed", 42) gives "Failed\r\n42".
            if(ret.IndexOf("{0", StringComparison.Ordinal) == -1 && parameters.Length == 1) format += "\r\n{0}";

            ret = string.Format(format, parameters);
        }
        catch (Exception)
        {
            // On a format error ret still holds the unfilled format, so Format("{1}", 5) ends as
            // "{1}, 5".
            var sb = new StringBuilder(ret);
            foreach (var o in parameters ?? new string[0])
            {
                sb.Append(", ");
                sb.Append(o);
            }

            ret = sb.ToString();
        }

        return ret;
    }

    public static string GetFormattedException(Exception exception)
    {
        var sb = new StringBuilder();
        FormatException(sb, exception);
        return sb.ToString();
    }

    public static string GetFormattedException(Exception exception, string format, params object[] parameters)
    {
        var s = Format(format, parameters);
        var ex = GetFormattedException(exception);
        return string.Format("{0}\n\n{1}", s ?? string.Empty, ex);
    }

    private static void FormatException(StringBuilder sb, Exception exception)
    {
        sb.AppendFormat("{0}: {1}", exception.GetType().Name, exception.Message);
        sb.AppendLine();
        if (exception.StackTrace != null)
        {
            foreach (var s in exception.StackTrace.Split(new[] { "\r\r\n" }, StringSplitOptions.None))
            {
                sb.AppendLine(s);
            }
        }

        sb.AppendLine();
        // Recursing on the inner exception prints the chain outermost first, each block ending in
        // a blank line.
        if (exception.InnerException != null)
        {
            FormatException(sb, exception.InnerException);
        }
    }

    public static string FormatByteSize(this ulong sizeInBytes)
    {
        // Each step divides by the next power of 1024 and keeps two decimals in the current
        // culture, so 1536 gives "1.50 KB"; values from 1024^6 upward are shown in EB.
        if (sizeInBytes < 1024)
        {
            return sizeInBytes.ToString("F0") + " bytes";
        }

        if (sizeInBytes < Math.Pow(1024, 2))
        {
            return (sizeInBytes / 1024d).ToString("F2") + " KB";
        }

        if (sizeInBytes < Math.Pow(1024, 3))
        {
            return (sizeInBytes / Math.Pow(1024, 2)).ToString("F2") + " MB";
        }

        if (sizeInBytes < Math.Pow(1024, 4))
        {
            return (sizeInBytes / Math.Pow(1024, 3)).ToString("F2") + " GB";
        }

        if (sizeInBytes < Math.Pow(1024, 5))
        {
            return (sizeInBytes / Math.Pow(1024, 4)).ToString("F2") + " TB";
        }

        if (sizeInBytes < Math.Pow(1024, 6))
        {
            return (sizeInBytes / Math.Pow(1024, 5)).ToString("F2") + " PB";
        }

        return (sizeInBytes / Math.Pow(1024, 6)).ToString("F2") + " EB";
    }

    public static string FormatByteSize(this long sizeInBytes)
    {
        // A negative size makes Convert.ToUInt64 throw OverflowException.
        return Convert.ToUInt64(sizeInBytes).FormatByteSize();
    }

    public static string FormatToRegDate(this DateTime date)
    {
        // DateTime.MinValue yields an empty string here and in FormatToFileTimeStamp rather than a
        // formatted date.
        if (date == DateTime.MinValue)
        {
            return string.Empty;
        }

        return date.ToString("yyyyMMdd");
    }

    public static string FormatToFileTimeStamp(this DateTime date)
    {
        if (date == DateTime.MinValue)
        {
            return string.Empty;
        }

        return date.ToString("yyyy.MM.dd_HH.mm.ss");
    }
}
