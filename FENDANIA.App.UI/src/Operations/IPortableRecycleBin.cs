/*
 * Internal contract that sends a file path or a directory path to a recycle bin.
 */
namespace FENDANIA.App.UI.Operations;

internal interface IPortableRecycleBin
{
    void RecycleFile(string path);

    void RecycleDirectory(string path);
}
