namespace ZalnoRia.Core.Common.InstallPackage;

/// <summary>For whom an MSIX package is registered on this machine.</summary>
public enum MsixRegistrationScope
{
    Unknown,
    CurrentUser,
    MultipleUsers,
    AllUsersProvisioned,
}

public static class MsixRegistrationScopeClassifier
{
    /// <summary>
    /// A provisioned package is for all users. Otherwise the users it is installed for decide:
    /// the current user alone, or several users; unknown when the provisioning isn't known or no
    /// user is listed.
    /// </summary>
    public static MsixRegistrationScope Classify(string? currentUserSecurityId, IEnumerable<string> installedUserSecurityIds, bool? provisioned)
    {
        if (provisioned == true)
            return MsixRegistrationScope.AllUsersProvisioned;
        if (provisioned is null)
            return MsixRegistrationScope.Unknown;

        var users = installedUserSecurityIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return users.Count switch
        {
            0 => MsixRegistrationScope.Unknown,
            1 when string.Equals(users[0], currentUserSecurityId, StringComparison.OrdinalIgnoreCase) => MsixRegistrationScope.CurrentUser,
            1 => MsixRegistrationScope.Unknown,
            _ => MsixRegistrationScope.MultipleUsers,
        };
    }
}
