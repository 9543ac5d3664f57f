namespace FENDANIA.PrivilegedOperations;

/// <summary>The typed selector payload inside a configure-shared-shortcut request. It has no
/// operation discriminator, artifact path, hash algorithm, or hash bytes.</summary>
public sealed record SharedShortcutChoice(SharedShortcutTarget Target, bool Present)
{
    /// <summary>
    /// Only the target enum is checked; Present may be true or false.
    /// </summary>
    public bool HasValidShape() => Enum.IsDefined(Target);
}
