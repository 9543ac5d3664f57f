using System.Configuration;

namespace FENDANIA.App.Properties;

/// <summary>The program's application settings, saved when it exits.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());
}
