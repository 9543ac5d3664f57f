using System.Collections.Generic;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Holds the current task registration and every other same-name task registration.
/// </summary>
public sealed record AutomaticUpdateTaskRegistrationAuthorityPlan(
    AutomaticUpdateTaskAuthority Current,
    IReadOnlyList<AutomaticUpdateTaskAuthority> Legacy);
