/*
 * Defines a restart request that carries a protocol version and arguments, and cuts any argument
 * list down to a fixed allow-list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENDANIA.PrivilegedOperations;

public sealed record PrivilegedProductRestartIntent(
    int ProtocolVersion,
    IReadOnlyList<string> Arguments);

public static class PrivilegedProductRestartArgumentPolicy
{
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        "/CHECKAPPUPDATES",
        "/INSTALLED",
        "/PORTABLE",
        "/MINIMIZED",
        "--coordinator-restarted"
    };

    public static IReadOnlyList<string> Filter(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        // Keeps only case-insensitive allow-list matches and drops repeats, keeping first
        // occurrences in order; for example, /portable, /X, /PORTABLE yields just /portable, and
        // empty input yields an empty array.
        return arguments
            .Where(Allowed.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
