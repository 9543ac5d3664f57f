/*
 * Two removal targets, matching the Permanent and RecycleBin option ids by name.
 */
namespace FENDANIA.App.UI.Operations;

public enum PortableRemovalDisposition
{
    Permanent,

    RecycleBin
}
