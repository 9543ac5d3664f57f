/*
 * Defines install scope as bit flags, plus a check for exactly user scope.
 */
namespace FENDANIA.Models.Shared;

[Flags]
public enum InstallScopeType : short
{
    Unknown = 0,
    /// <summary>
    /// Both = Machine|User (1|2).
    /// </summary>
    Machine = 1,
    User = 2,
    Both = 3
}

public static class InstallScopeTypeExtensions
{
    /// <summary>
    /// Exact equality, so Both (3) returns false despite holding the User bit.
    /// </summary>
    public static bool IsUserScope(this InstallScopeType scope) => scope == InstallScopeType.User;
}
