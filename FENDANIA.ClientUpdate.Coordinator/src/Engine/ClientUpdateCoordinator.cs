using System.Text.Json;
using FENDANIA.Models.Shared.V1.ClientUpdates;

namespace FENDANIA.ClientUpdate.Coordinator;

/// <summary>
/// One update pass: ask the service for the policy, check that the published package fits this
/// client and that its licence was accepted, download and verify it, then stage it or (for a
/// restart, a required update or a repair) apply it.
/// </summary>
public sealed class ClientUpdateCoordinator(
    HttpClientUpdatePolicySource policySource,
    FileClientUpdatePackageStore store,
    Sha256AuthenticodePackageVerifier verifier,
    IClientUpdateApplier applier,
    Action<Exception>? refreshTargetFailureReporter = null)
{
    public async Task<CoordinatorRunResult> RunAsync(CoordinatorRunRequest request, CancellationToken cancellationToken)
    {
        var policy = await policySource.GetPolicyAsync(request.Check, cancellationToken).ConfigureAwait(false);
        if (!policy.IsUpdateAvailable || !IsNewer(policy.LatestVersion, request.Check.ClientVersion))
            return new(CoordinatorOutcome.NoUpdate);
        if (Mismatch(policy, request.Check) is { } mismatch)
            return new(CoordinatorOutcome.Rejected, mismatch);

        var eula = policy.Artifact.Manifest.Eula;
        if (eula is null || !eula.IsValid())
            return new(CoordinatorOutcome.Rejected, "The update's licence disclosure is invalid.");
        if (eula.RequiresAcceptance && request.AcceptedEula != eula.AcceptanceToken)
            return new(CoordinatorOutcome.AcceptanceRequired, policy.LatestVersion);

        var artifactFile = await store.DownloadAsync(policy.Artifact, cancellationToken).ConfigureAwait(false);
        if (!verifier.TryVerify(artifactFile, policy.Artifact, store.GetStagingFolder(policy.LatestVersion), out var package, out var failure))
            return new(CoordinatorOutcome.Failed, failure);
        if (request.Trigger is not (ClientUpdateTrigger.Restart or ClientUpdateTrigger.Required or ClientUpdateTrigger.Repair))
            return new(CoordinatorOutcome.Staged, policy.LatestVersion);

        // The final target: a package withdrawn or replaced since the download isn't applied. A
        // failed refresh is reported and the verified package is applied.
        try
        {
            var final = await policySource.GetPolicyAsync(request.Check, cancellationToken).ConfigureAwait(false);
            if (final.LatestVersion != policy.LatestVersion || !string.Equals(final.Artifact.Sha256, policy.Artifact.Sha256, StringComparison.OrdinalIgnoreCase))
                return new(CoordinatorOutcome.Deferred, "The published update changed; a later pass takes the new one.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or TaskCanceledException)
        {
            refreshTargetFailureReporter?.Invoke(ex);
        }

        return await applier.ApplyAsync(package!, request, cancellationToken).ConfigureAwait(false);
    }

    private static bool IsNewer(string latest, string current)
        => Version.TryParse(latest, out var latestVersion) && Version.TryParse(current, out var currentVersion) && latestVersion > currentVersion;

    /// <summary>Why the published package doesn't fit the client that asked, or null when it does.</summary>
    private static string? Mismatch(ClientUpdatePolicyResponse policy, ClientUpdateCheckRequest check)
    {
        var artifact = policy.Artifact;
        var manifest = artifact.Manifest;
        if (artifact.Edition != check.Edition || manifest.Edition != check.Edition)
            return "The published package is for another edition.";
        if (!string.Equals(artifact.RuntimeIdentifier, check.RuntimeIdentifier, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(manifest.RuntimeIdentifier, check.RuntimeIdentifier, StringComparison.OrdinalIgnoreCase))
            return "The published package is for another runtime.";
        if (artifact.DeploymentMode != check.DeploymentMode)
            return "The published package is for another deployment mode.";
        if (manifest.CoordinatorContractVersion != check.CoordinatorContractVersion)
            return "The published package needs another coordinator contract.";
        return manifest.PackageVersion == policy.LatestVersion ? null : "The package's version isn't the published one.";
    }
}
