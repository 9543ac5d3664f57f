using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

/// <summary>
/// Client-update coordinator result. <see cref="Version"/> is the server manifest version the
/// coordinator was launched for; <see cref="Eula"/> is the accompanying licence disclosure.
/// </summary>
public sealed record ClientUpdateLaunchResult(ClientUpdateCoordinatorOutcome Outcome, string? Version = null, ClientEulaDisclosure? Eula = null);
