namespace FENDANIA.App.UI.Diagnostics;

/// <summary>
/// Admits a sanitized, schema-known local operational failure without waiting for upload.
/// </summary>
public interface IFailureReporter
{
    bool TryQueue(FailureContext failure);
}
