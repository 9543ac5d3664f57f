/*
 * Where user settings are stored: local app data, beside the executable, or roaming. LocalAppData
 * is the zero default.
 */
namespace FENDANIA.Models.Shared;

public enum UserSettingsStorageLocation
{
    LocalAppData = 0,
    BesideExecutable = 1,
    Roaming = 2
}
