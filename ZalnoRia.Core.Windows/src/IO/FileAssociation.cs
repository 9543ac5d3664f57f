using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.Win32;


namespace ZalnoRia.Core.Windows.IO;

/// <summary>
/// Creates and maintains a file type association within the Windows registry.
/// The .NET runtime must be installed for this class to perform any action.
/// </summary>
public class FileAssociation
{
	/// <summary>
	/// A link between a application and a file type.
	/// </summary>
	/// <param name="extension">The file extension, preceded with a period (.example).</param>
	/// <param name="className">Class Name, example: .example would be exampleFile.</param>
	/// <param name="description">The description of the opened file type.</param>
	/// <param name="exeProgram">The actual executable program that will be run when file is opened.</param>
	public static void CreateFileAssociation(string extension, string className, string description, string exeProgram)
	{
		// Throws on an empty extension, because Substring(0, 1) needs at least one character.
		if (extension.Substring(0, 1) != ".")
			extension = "." + extension;

		// An extension that already has a key is left untouched, even if it points to another
		// class or program.
		if (IsAssociated(extension))
			return;

		// the FileExt or extension
		using (RegistryKey? extensionKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(extension))
		{
			if (extensionKey == null)
				return;

			// The extension's default value names the class key that holds the description and
			// open command.
			extensionKey.SetValue(string.Empty, className);

			// The verb/class .al-file/open
			using RegistryKey? verbKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(className);
			if (verbKey == null)
				return;

			verbKey.SetValue(string.Empty, description);

			// The command performed. It opens the program with the file as argument
			using RegistryKey? commandKey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(className + "\\Shell\\Open\\Command");
			if (commandKey == null)
				return;

			// The program string is written as given and only the file argument is quoted; a path
			// with spaces must already carry its own quotes.
			commandKey.SetValue(string.Empty, exeProgram + " \"%1\"");

			// Call SHChangeNotify to ensure Windows Explorer reflects the change
			IO.Shell.ShellApi.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
		}
	}

	/// <summary>
	/// Checks to see if file extension is registered within the registry.
	/// </summary>
	/// <param name="extension"></param>
	/// <returns></returns>
	public static bool IsAssociated(string extension)
	{
		// The opened key is never disposed here; only existence under HKEY_CLASSES_ROOT is tested,
		// not what it points to.
		return Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension, false) != null;
	}
}
