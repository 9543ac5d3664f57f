/*
 * Reads embedded manifest resources, by default from the assembly that calls in, and has a nested
 * helper that brings the visible, non-minimized main WPF window to the front.
 */
using System.IO;
using System.Reflection;
using System.Windows;


namespace FENDANIA.App.Web.Security
{
    public static class ResourceReader
    {
        public static string ReadEmbeddedResourceString(string resourceName)
        {
            // The calling assembly is captured here, so the lookup happens in the assembly that
            // called ReadEmbeddedResourceString, not in this one by way of the optional default.
            using var s = OpenEmbeddedResource(resourceName, Assembly.GetCallingAssembly());
            using var sr = new StreamReader(s);
            return sr.ReadToEnd();
        }

        public static Stream OpenEmbeddedResource(string resourceName, Assembly? assembly = null)
        {
            assembly ??= Assembly.GetCallingAssembly();
            // Names are full manifest resource names, matched case-sensitively; a missing one
            // throws FileNotFoundException instead of returning null.
            return assembly.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException("Cannot find embedded resource: " + resourceName);
        }
        public static class WindowFocusHelper
        {
            /// <summary>
            /// Runs synchronously on the UI thread and does nothing without an application; a
            /// minimized window is left as it is rather than restored.
            /// </summary>
            public static void BringMainWindowToFrontIfVisible()
            {
                var app = Application.Current;
                if (app is null)
                {
                    return;
                }

                // WPF needs Dispatcher for window operations
                app.Dispatcher.Invoke(() =>
                {
                    var main = app.MainWindow;
                    if (main is null || !main.IsVisible)
                    {
                        return;
                    }
                    if (main.WindowState == WindowState.Minimized)
                    {
                        return;
                    }

                    // Temporarily flag as topmost then remove topmost flag to bring to front and focus
                    main.Topmost = true;
                    main.Activate();
                    main.Focus();
                    main.Topmost = false;
                });
            }
        }
    }
}
