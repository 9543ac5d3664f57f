/*
 * Maps an exception to a CoordinatorFailureKind by its runtime type.
 */
namespace FENDANIA.ClientUpdate.Coordinator;

public static class CoordinatorFailureKindExtensions
{
    /// <summary>
    /// Derived types match their base arm, so TaskCanceledException yields Cancelled; any unlisted
    /// type yields Unknown.
    /// </summary>
    public static CoordinatorFailureKind From(Exception exception) => exception switch { ArgumentException => CoordinatorFailureKind.Argument, UnauthorizedAccessException => CoordinatorFailureKind.Unauthorized, IOException => CoordinatorFailureKind.InputOutput, TimeoutException => CoordinatorFailureKind.Timeout, HttpRequestException => CoordinatorFailureKind.Network, OperationCanceledException => CoordinatorFailureKind.Cancelled, System.Security.Cryptography.CryptographicException => CoordinatorFailureKind.Protocol, _ => CoordinatorFailureKind.Unknown };
}
