/*
 * Failure reasons for portable removal, with None as the zero default.
 */
namespace FENDANIA.App.UI.Operations;

public enum PortableRemovalFailure
{
    None,

    ExecutableNotFound,

    ExecutableRemovalFailed,

    InstallFolderRemovalFailed
}
