/*
 * Immutable launch request for a client update: its trigger, recovery flag, restart arguments and
 * an optional accepted EULA disclosure.
 */
using System.Collections.Generic;

using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.App.UI.Services;

public sealed record ClientUpdateLaunchRequest(
    ClientUpdateTrigger Trigger,
    bool UseRecovery,
    IReadOnlyList<string> RestartArguments,
    ClientEulaDisclosure? AcceptedEula = null);
