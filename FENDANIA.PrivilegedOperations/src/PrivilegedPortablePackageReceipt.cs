/*
 * Receipt naming an installed package, its entry point and the relative files it owns.
 */
namespace FENDANIA.PrivilegedOperations;

public sealed record PrivilegedPortablePackageReceipt(
    int ReceiptFormatVersion,
    Guid PackageUid,
    string RelativeEntryPoint,
    IReadOnlyList<string> OwnedRelativeFiles);
