/*
 * Exercises the static rules around privileged work. They cover which arguments survive a product
 * restart, which portable recipes and relative entry-point paths are accepted, where a portable
 * package's folder is placed beside the product root, and how a product update is refused unless
 * the authorizer on the validation context approves the artifact.
 */
using FENDANIA.PrivilegedOperations;

namespace QuickInstaller.Tests.Privileged;

[TestClass]
public class PrivilegedPolicyTests
{
    /// <summary>
    /// The filter keeps the first copy of each allowed switch in its given case and order. It drops
    /// the later /INSTALLED that differs only in case, and every other entry, including the log
    /// switch, /UNINSTALL and the bare executable name.
    /// </summary>
    [TestMethod]
    public void RestartArguments_KeepOnlyTheAllowedSwitchesOnce()
        => PrivilegedProductRestartArgumentPolicy.Filter(
                ["/CHECKAPPUPDATES", "/installed", "/LOG=C:\\x", "/INSTALLED", "--coordinator-restarted", "/UNINSTALL", "calc.exe"])
            .ShouldBe(["/CHECKAPPUPDATES", "/installed", "--coordinator-restarted"]);

    /// <summary>
    /// Rejected are parent steps, drive-relative and rooted paths, doubled or trailing separators,
    /// a trailing dot and device names such as nul.txt and com1. com10 passes.
    /// </summary>
    [TestMethod]
    [DataRow("app.exe", true)]
    [DataRow("bin\\tools/app.exe", true)]
    [DataRow("../app.exe", false)]
    [DataRow("C:app.exe", false)]
    [DataRow("/app.exe", false)]
    [DataRow("bin//app.exe", false)]
    [DataRow("bin/", false)]
    [DataRow("nul.txt", false)]
    [DataRow("com1", false)]
    [DataRow("com10", true)]
    [DataRow("app.exe.", false)]
    public void PortableEntryPoints_AreBoundedRelativeFilePaths(string path, bool valid)
    {
        PrivilegedPortablePackagePolicy.TryNormalizeRelativeFilePath(path, out var normalized).ShouldBe(valid);
        // An accepted path comes back with both slash kinds turned into the platform separator.
        if (valid)
            normalized.ShouldBe(path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
        // Recipe validation applies the same path rule, so its verdict matches the normalizer's
        // for every row.
        PrivilegedPortablePackagePolicy.ValidateRecipe(new(11, PrivilegedPortablePayloadKind.ZipArchive, path)).IsValid.ShouldBe(valid);
    }

    [TestMethod]
    public void PortablePackages_LiveInTheirOwnFolderBesideTheProduct()
    {
        // With a good path, a first value of 10 or a payload kind cast from 9 still makes the
        // recipe invalid.
        PrivilegedPortablePackagePolicy.ValidateRecipe(new(10, PrivilegedPortablePayloadKind.SingleFile, "app.exe")).IsValid.ShouldBeFalse();
        PrivilegedPortablePackagePolicy.ValidateRecipe(new(11, (PrivilegedPortablePayloadKind)9, "app.exe")).IsValid.ShouldBeFalse();

        var root = Path.Combine(Path.GetTempPath(), "Tool");
        var package = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
        // The sandbox is a sibling of the root, named after it plus a suffix. It holds one folder
        // per package, named by the Guid's 32 hex digits without hyphens, and the entry point is
        // appended below that.
        PrivilegedPortablePackagePolicy.GetDefaultEntryPointPath(root, package, "bin/app.exe")
            .ShouldBe(Path.Combine(Path.GetTempPath(), "Tool Portable Apps", "0f8fad5bd9cb469fa16570867728950e", "bin", "app.exe"));
        // An empty package Guid and an entry point that climbs out both throw instead of yielding
        // a path.
        Should.Throw<ArgumentException>(() => PrivilegedPortablePackagePolicy.GetSandboxPath(root, Guid.Empty));
        Should.Throw<ArgumentException>(() => PrivilegedPortablePackagePolicy.GetDefaultEntryPointPath(root, package, "../app.exe"));
    }

    /// <summary>
    /// Records the path it was asked about and returns whatever fixed verdict it was built with.
    /// </summary>
    private sealed class Authorizer(PrivilegedValidationResult result) : IProductUpdateAuthorizer
    {
        public string? Seen { get; private set; }

        public PrivilegedValidationResult Authorize(string resolvedArtifactPath)
        {
            Seen = resolvedArtifactPath;
            return result;
        }
    }

    [TestMethod]
    public void ProductUpdates_NeedAnAuthorizerThatApprovesTheArtifact()
    {
        // A context with no authorizer refuses the update outright.
        PrivilegedProductUpdatePolicy.Authorize("update.exe", new PrivilegedValidationContext()).IsValid.ShouldBeFalse();

        var refusing = new Authorizer(new(false, "unsigned"));
        // The authorizer receives the artifact path exactly as passed, and its error text comes
        // back unchanged.
        PrivilegedProductUpdatePolicy.Authorize("update.exe", new() { ProductUpdateAuthorizer = refusing }).Error.ShouldBe("unsigned");
        refusing.Seen.ShouldBe("update.exe");
        PrivilegedProductUpdatePolicy.Authorize("update.exe", new() { ProductUpdateAuthorizer = new Authorizer(PrivilegedValidationResult.Valid) }).IsValid.ShouldBeTrue();
    }
}
