namespace FENDANIA.PrivilegedOperations;

// Reader for artifact-evidence files; yields the artifact facts they declare.
public interface IArtifactEvidenceReader
{
    /// <summary>
    /// Reads the artifact facts declared by the evidence file at the given path.
    /// </summary>
    ArtifactFacts Read(string artifactPath, CancellationToken cancellationToken = default);
}
