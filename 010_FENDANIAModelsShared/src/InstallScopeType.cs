namespace FENDANIA.Models.Shared;

[Flags]
public enum InstallScopeType : short
{
    Unknown = 0,
    /// <summary>
    /// Both = LocalMachine|User (1|2).
    /// </summary>
    LocalMachine = 1,
    User = 2,
    Both = 3
}
