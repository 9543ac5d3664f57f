namespace FENDANIA.App.UI.Presentation;

/// <summary>
///     The immutable response to a status callback's form of a metadata field.
/// </summary>
public readonly record struct StatusFieldChange
{
    private StatusFieldChange(StatusFieldOperation operation, string? value)
    {
        Operation = operation;
        Value = value;
    }

    public StatusFieldOperation Operation { get; }
    public string? Value { get; }
    /// <summary>
    /// Preserve is the default struct value, so any defaulted StatusFieldChange means Preserve with
    /// a null Value.
    /// </summary>
    public static StatusFieldChange Preserve => default;
    public static StatusFieldChange Clear => new(StatusFieldOperation.Clear, null);
    public static StatusFieldChange Set(string value)
    {
        // Rejecting null keeps Set distinct from Clear, which is the only case that carries a null
        // Value.
        ArgumentNullException.ThrowIfNull(value);
        return new StatusFieldChange(StatusFieldOperation.Set, value);
    }
}
