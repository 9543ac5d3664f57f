/*
 * Internal access mapping, object type and path role types for authority checks.
 */
namespace FENDANIA.PrivilegedOperations;

/// <summary>
/// A default struct lays out its fields in declared order.
/// </summary>
internal struct PrivilegedAuthorityGenericMapping
{
    public uint GenericRead;
    public uint GenericWrite;
    public uint GenericExecute;
    public uint GenericAll;
}

internal enum PrivilegedAuthorityObjectType
{
    FileObject = 1,
    RegistryKey = 4
}

internal enum PrivilegedFileSystemAuthorityPathRole
{
    ProtectedTree,
    Ancestor
}
