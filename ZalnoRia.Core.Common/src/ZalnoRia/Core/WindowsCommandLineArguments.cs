/*
 * Splits a Windows-style command line into arguments using backslash and double-quote escaping. It
 * also joins two argument lists without repeating a shared boundary, and writes a list back as
 * text that Parse splits into the same arguments. Compose(string, string) runs the whole chain: it
 * parses both sides, merges the lists, then serializes the result. Merging compares arguments
 * ordinally, so the match is case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalnoRia.Core;

public static class WindowsCommandLineArguments
{
    /// <summary>
    /// Returns an empty list for blank input. Throws FormatException if a quote is still open at
    /// the end of the input.
    /// </summary>
    public static IReadOnlyList<string> Parse(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return [];
        }

        var arguments = new List<string>();
        var index = 0;

        while (index < commandLine.Length)
        {
            while (index < commandLine.Length && char.IsWhiteSpace(commandLine[index]))
            {
                index++;
            }

            if (index == commandLine.Length)
            {
                break;
            }

            var argument = new StringBuilder();
            var isQuoted = false;

            while (index < commandLine.Length)
            {
                var backslashCount = 0;
                while (index < commandLine.Length && commandLine[index] == '\\')
                {
                    backslashCount++;
                    index++;
                }

                if (index < commandLine.Length && commandLine[index] == '"')
                {
                    // A backslash run before a quote is halved, and an odd count makes the quote
                    // literal, so three backslashes then a quote give one backslash and a quote.
                    // Backslashes before anything else are kept as written.
                    argument.Append('\\', backslashCount / 2);
                    if (backslashCount % 2 != 0)
                    {
                        argument.Append('"');
                        index++;
                        continue;
                    }

                    // Inside quotes, a doubled quote is one literal quote and does not close the
                    // quoted part, so "a""b" reads as a"b.
                    if (isQuoted && index + 1 < commandLine.Length && commandLine[index + 1] == '"')
                    {
                        argument.Append('"');
                        index += 2;
                        continue;
                    }

                    isQuoted = !isQuoted;
                    index++;
                    continue;
                }

                argument.Append('\\', backslashCount);
                // Whitespace ends an argument only outside quotes, so ab"c d"e is the single
                // argument abc de.
                if (index == commandLine.Length || (!isQuoted && char.IsWhiteSpace(commandLine[index])))
                {
                    break;
                }

                argument.Append(commandLine[index]);
                index++;
            }

            if (isQuoted)
            {
                throw new FormatException("The Windows command line contains an unmatched quote.");
            }

            arguments.Add(argument.ToString());
        }

        return arguments;
    }

    public static string Compose(string left, string right)
    {
        return Serialize(Compose(Parse(left), Parse(right)));
    }

    /// <summary>
    /// Appends right after left, skipping the longest leading run of right that already ends left.
    /// If there is no such run but right occurs as a contiguous run inside left, nothing is added.
    /// For example, [a, b, c] with [b, c, d] gives [a, b, c, d], and [a, b, c] with [a, b] gives
    /// [a, b, c].
    /// </summary>
    public static IReadOnlyList<string> Compose(
        IReadOnlyList<string> leftArguments,
        IReadOnlyList<string> rightArguments)
    {
        var overlapCount = FindSuffixPrefixOverlap(leftArguments, rightArguments);
        if (overlapCount == 0 && Contains(leftArguments, rightArguments))
        {
            overlapCount = rightArguments.Count;
        }

        var arguments = new List<string>();
        arguments.AddRange(leftArguments);
        arguments.AddRange(rightArguments.Skip(overlapCount));

        return arguments;
    }

    private static int FindSuffixPrefixOverlap(
        IReadOnlyList<string> leftArguments,
        IReadOnlyList<string> rightArguments)
    {
        var maxOverlap = Math.Min(leftArguments.Count, rightArguments.Count);

        // Counting down from the largest possible overlap makes the first match found the longest
        // one.
        for (var overlapCount = maxOverlap; overlapCount > 0; overlapCount--)
        {
            if (!Matches(
                    leftArguments,
                    leftArguments.Count - overlapCount,
                    rightArguments,
                    overlapCount))
            {
                continue;
            }

            return overlapCount;
        }

        return 0;
    }

    private static bool Contains(
        IReadOnlyList<string> arguments,
        IReadOnlyList<string> candidate)
    {
        if (candidate.Count == 0)
        {
            return true;
        }

        for (var startIndex = 0; startIndex <= arguments.Count - candidate.Count; startIndex++)
        {
            if (Matches(arguments, startIndex, candidate, candidate.Count))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Matches(
        IReadOnlyList<string> left,
        int leftStart,
        IReadOnlyList<string> right,
        int length)
    {
        for (var index = 0; index < length; index++)
        {
            if (!string.Equals(left[leftStart + index], right[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    public static string Serialize(IEnumerable<string> arguments)
    {
        return string.Join(' ', arguments.Select(Quote));
    }

    /// <summary>
    /// Leaves a non-empty argument bare when it has no whitespace or quote. Otherwise it wraps the
    /// argument in quotes and writes each quote preceded by 2n+1 backslashes, where n is the number
    /// of backslashes already before it. Trailing backslashes are doubled so that the closing quote
    /// stays a delimiter. For example, say "hi" becomes "say \"hi\"", and an empty argument becomes
    /// two quotes.
    /// </summary>
    private static string Quote(string argument)
    {
        if (argument.Length > 0 && !argument.Any(char.IsWhiteSpace) && !argument.Contains('"'))
        {
            return argument;
        }

        var quoted = new StringBuilder(argument.Length + 2);
        quoted.Append('"');

        var backslashCount = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                backslashCount++;
                continue;
            }

            if (character == '"')
            {
                quoted.Append('\\', (backslashCount * 2) + 1);
                quoted.Append('"');
                backslashCount = 0;
                continue;
            }

            quoted.Append('\\', backslashCount);
            quoted.Append(character);
            backslashCount = 0;
        }

        quoted.Append('\\', backslashCount * 2);
        quoted.Append('"');

        return quoted.ToString();
    }
}
