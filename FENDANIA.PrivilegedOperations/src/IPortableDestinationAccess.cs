namespace FENDANIA.PrivilegedOperations;

// Capability test for a portable destination.
public interface IPortableDestinationAccess
{
    /// <summary>
    /// Reports whether the destination can be written to.
    /// </summary>
    bool CanWrite(string destination);
}
