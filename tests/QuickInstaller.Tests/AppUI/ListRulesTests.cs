/*
 * Tests for list rules in the UI: the name and status sort comparers used for update rows, and the
 * rule deciding which uninstall registry entries may be removed with elevation. Rows are portable
 * app models built in memory.
 */
using System.ComponentModel;
using FENDANIA.App.Models;
using FENDANIA.App.UI.Controls;
using FENDANIA.App.UI.ViewModels;

namespace QuickInstaller.Tests.AppUI;

[TestClass]
public sealed class ListRulesTests
{
    [TestMethod]
    public void The_name_sort_keeps_the_newest_version_first_whichever_way_the_grid_sorts_the_names()
    {
        var alpha = new PortableAppModel("Alpha", "m", "1.0");
        var alphaNew = new PortableAppModel("alpha", "m", "2.0");
        var beta = new PortableAppModel("beta", "m", "1.0");
        var comparer = new UpdateAppsNameSortComparer();

        comparer.Compare(alpha, beta).ShouldBeLessThan(0);
        // Within one name, letter case ignored, the newer version sorts first.
        comparer.Compare(alphaNew, alpha).ShouldBeLessThan(0);
        // Descending, the grid reverses the comparer's answer: names keep their sign, and versions
        // of one name are flipped so they stay newest first after the reversal.
        comparer.SortDirection = ListSortDirection.Descending;
        comparer.Compare(alpha, beta).ShouldBeLessThan(0);
        comparer.Compare(alphaNew, alpha).ShouldBeGreaterThan(0);
        // Anything that is not an app row compares as equal.
        comparer.Compare(alpha, "not a row").ShouldBe(0);
    }

    [TestMethod]
    public void The_status_sort_puts_rows_with_updates_before_unchecked_ones()
    {
        PortableAppModel Row(Action<PortableAppModel> set) { var row = new PortableAppModel("a", "m", "1.0"); set(row); return row; }
        var major = Row(row => { row.SWStatus.Status = SWPackageStatus.MajorUpdateAvailable; row.IsMajorUpdate = true; });
        var minor = Row(row => { row.SWStatus.Status = SWPackageStatus.MinorUpdateAvailable; row.IsMinorUpdate = true; });
        var notChecked = Row(_ => { });

        // A list of object? because the comparer is applied to untyped rows.
        List<object?> rows = [notChecked, minor, major];
        rows.Sort(new SWStatusSortComparer());

        // The unchecked row sorts last; the major and minor update rows lead in either order.
        rows[^1].ShouldBe(notChecked);
        rows.Take(2).ShouldBe([major, minor], ignoreOrder: true);
    }

    [TestMethod]
    public void Only_a_direct_machine_uninstall_entry_may_be_removed_elevated()
    {
        // A direct child of the machine Uninstall key is allowed, with or without WOW6432Node and
        // in any letter case.
        UninstallEntryRemovalPolicy.IsElevatedRemovalAllowed(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ABC}").ShouldBeTrue();
        UninstallEntryRemovalPolicy.IsElevatedRemovalAllowed(@"hkey_local_machine\software\wow6432node\microsoft\windows\currentversion\uninstall\Tool").ShouldBeTrue();
        // An empty child name, a nested subkey, a current-user key and null are all refused.
        UninstallEntryRemovalPolicy.IsElevatedRemovalAllowed(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\").ShouldBeFalse();
        UninstallEntryRemovalPolicy.IsElevatedRemovalAllowed(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tool\Sub").ShouldBeFalse();
        UninstallEntryRemovalPolicy.IsElevatedRemovalAllowed(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Tool").ShouldBeFalse();
        UninstallEntryRemovalPolicy.IsElevatedRemovalAllowed(null).ShouldBeFalse();
    }
}
