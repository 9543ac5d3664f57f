/*
 * Portable inventory under a root path, with a boolean check and a cancellable enumeration of its
 * entries.
 */
namespace FENDANIA.App.UI.Services;

public interface IProtectedPortableInventory
{
    string RootPath { get; }

    bool IsTrusted();

    IReadOnlyList<ProtectedPortableInventoryEntry> Enumerate(
        CancellationToken cancellationToken);
}
