namespace FENDANIA.App.UI.Diagnostics;

using System.Globalization;

public readonly record struct OccurrenceId(Guid Value)
{
    public static OccurrenceId New() => new(Guid.NewGuid());

    /// <summary>Returns the identifier as 32 hexadecimal digits without separators.</summary>
    public override string ToString() => Value.ToString("N", CultureInfo.InvariantCulture);
}
