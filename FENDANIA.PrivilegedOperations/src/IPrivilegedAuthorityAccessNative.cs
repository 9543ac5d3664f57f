using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace FENDANIA.PrivilegedOperations;

// Native boundary seam for authority access checks.
internal interface IPrivilegedAuthorityAccessNative
{
    // Checks one named object for the given token.
    PrivilegedAuthorityAccessCheckResult CheckNamedObject(
        string objectName,
        PrivilegedAuthorityObjectType objectType,
        SafeAccessTokenHandle token,
        PrivilegedAuthorityGenericMapping genericMapping,
        uint securityInformation,
        uint desiredAccess);

    // Checks an already-open file handle for the given token.
    PrivilegedAuthorityAccessCheckResult CheckFileHandle(
        SafeFileHandle fileHandle,
        SafeAccessTokenHandle token,
        PrivilegedAuthorityGenericMapping genericMapping,
        uint securityInformation,
        uint desiredAccess);
}
