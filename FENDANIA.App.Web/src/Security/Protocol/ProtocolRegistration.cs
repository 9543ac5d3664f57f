/*
 * Registers a per-user URL scheme under HKCU\Software\Classes so that Windows opens links of that
 * scheme by running the given executable with --oidc-callback and the quoted link. A missing file,
 * a failed key creation or any thrown exception yields false instead of propagating.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace FENDANIA.App.Web.Security.Protocol
{
    public static class ProtocolRegistration
    {
        public const string QIDesktopScheme = "qi-desktop";

        public static bool TryRegisterQiDesktopProtocolForCurrentUser(string exePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    return false;
                }

                using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{QIDesktopScheme}", writable: true);
                if (root is null)
                {
                    return false;
                }

                root.SetValue(string.Empty, "URL:QuickInstaller Desktop Protocol");
                // The empty "URL Protocol" value is what marks this key as a URL scheme handler
                // for the shell.
                root.SetValue("URL Protocol", string.Empty);

                using (var iconKey = root.CreateSubKey("DefaultIcon", writable: true))
                {
                    iconKey?.SetValue(string.Empty, $"\"{exePath}\",1");
                }

                using (var commandKey = root.CreateSubKey(@"shell\open\command", writable: true))
                {
                    // The shell replaces %1 with the whole invoked URI, and the quotes keep it a
                    // single argument even if it contains spaces.
                    commandKey?.SetValue(string.Empty, $"\"{exePath}\" --oidc-callback \"%1\"");
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
