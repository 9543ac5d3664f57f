using System.IO;
using System.Windows.Forms;

namespace ZalnoRia.Core.Windows.IO;

public static class BrowseFolderExtensions
{
	/// <summary>
	///     Opens a Folder Browser Dialog to select a folder.
	/// </summary>
	/// <returns>The selected folder's path or null.</returns>
	public static string? BrowseForFolder(this string existingPath, bool throwExceptions = true)
	{
		FolderBrowserDialog folderDialog = new();
		if (!existingPath.IsEmpty())
		{
			// Any trailing separators are replaced by exactly one, so "C:\Data\\" and "C:\Data"
			// both become "C:\Data\".
			folderDialog.SelectedPath = existingPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
										Path.DirectorySeparatorChar;
		}

		try
		{
			if (folderDialog.ShowDialog() == DialogResult.OK)
			{
				return folderDialog.SelectedPath;
			}
		}
		catch
		{
			// If showing the dialog with the prefilled path throws, the path is cleared and the
			// dialog shown once more; a second failure propagates.
			folderDialog.SelectedPath = null;

			if (folderDialog.ShowDialog() == DialogResult.OK)
			{
				return folderDialog.SelectedPath;
			}
		}

		return null;
	}
}
