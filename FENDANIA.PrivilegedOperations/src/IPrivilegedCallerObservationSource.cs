namespace FENDANIA.PrivilegedOperations;

// Caller information observed on the broker channel.
public interface IPrivilegedCallerObservationSource
{
    /// <summary>
    /// Returns the caller facts seen on the broker channel.
    /// </summary>
    PrivilegedCallerObservation Observe();
}
