/*
 * Checks that diffing two registry snapshots, each mapping a key path to a write time, sorts keys
 * into added, removed and modified, and that equal snapshots give the shared empty set.
 */
using ZalnoRia.Core.Windows.Registry;

namespace QuickInstaller.Tests.Windows;

[TestClass]
public class RegistrySnapshotDiffTests
{
    [TestMethod]
    public void Diff_ReportsAddedRemovedAndRewrittenKeys()
    {
        var earlier = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var previous = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase)
        {
            [@"HKLM\Uninstall\Kept"] = earlier,
            [@"HKLM\Uninstall\Rewritten"] = earlier,
            [@"HKLM\Uninstall\Removed"] = earlier,
        };
        // KEPT differs from Kept only in case, so with case-insensitive dictionaries it must count
        // as unchanged; Rewritten keeps its path but its time moves by a minute, so it is
        // modified.
        var current = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase)
        {
            [@"HKLM\Uninstall\KEPT"] = earlier,
            [@"HKLM\Uninstall\Rewritten"] = earlier.AddMinutes(1),
            [@"HKLM\Uninstall\Added"] = earlier,
        };

        var changes = RegistrySnapshotDiff.Diff(previous, current);

        changes.Added.ShouldBe([@"HKLM\Uninstall\Added"]);
        changes.Removed.ShouldBe([@"HKLM\Uninstall\Removed"]);
        changes.Modified.ShouldBe([@"HKLM\Uninstall\Rewritten"]);
        // Identical inputs must return the Empty instance itself, not merely an equal empty
        // result.
        RegistrySnapshotDiff.Diff(current, current).ShouldBeSameAs(RegistryChangeSet.Empty);
    }
}
