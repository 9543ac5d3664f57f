/*
 * Defines a sealed InvalidOperationException subtype that carries only a caller-supplied message.
 */
using System.Security;

namespace FENDANIA.PrivilegedOperations;

public sealed class ArtifactVerificationException : InvalidOperationException
{
    public ArtifactVerificationException(string message) : base(message) { }
}
