/*
 * Markup-extension command that opens a file or folder location in the shell. It accepts either a
 * single path string or an array of path segments, and shows any failure while checking or opening
 * the path as an error box.
 */
using ZalnoRia.Core.Windows.Helpers;
using System;
using System.Linq;

namespace ZalnoRia.Core.WPF
{
    public class OpenLocationCommand : CommandExtension<OpenLocationCommand>
    {
        public override void Execute(object parameter)
        {
            string? path = null;

            if (parameter is string[] tokens)
            {
                if (tokens.Length == 0) return;

                var filtered = tokens.Where(x => !string.IsNullOrEmpty(x)).ToList();

                // Empty and null segments are dropped first, so {"C:", "", "Temp"} becomes
                // C:\Temp.
                path = string.Join('\\', filtered);
            }
            else
            {
                if (parameter is string value)
                {
                    path = value;
                }
            }

            if (path is null)
                return;

            try
            {
                if (!FileHelper.DirectoryOrFileExists(path))
                    return;

                ShellHelper.OpenLocation(path);
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessageBox();
            }
        }

        public override bool CanExecute(object? parameter)
        {
            // Arrays are accepted without checking that the path exists; Execute checks that later
            // and returns quietly if it does not.
            return parameter is string[] || (parameter is string path && FileHelper.DirectoryOrFileExists(path));
        }
    }
}
