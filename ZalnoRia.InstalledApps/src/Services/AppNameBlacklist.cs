using ZalnoRia.Core;

namespace ZalnoRia.InstalledApps.Services;

/// <summary>
/// Provides domain logic for checking application names against a blacklist.
/// </summary>
public static class AppNameBlacklist
{
  /// <summary>
  /// Determines whether the specified application name matches any pattern in the provided blacklist.
  /// </summary>
  /// <param name="appName">The application name to check. Can be null or an empty string.</param>
  /// <param name="blacklist">A collection of patterns to match against the application name.</param>
  /// <returns><see langword="true"/> if the application name is not null or empty and matches any pattern in the blacklist; otherwise, <see langword="false"/>.</returns>
  public static bool IsBlacklisted(string appName, IEnumerable<string> blacklist)
    => appName is { Length: > 0 } && blacklist.ContainsPatterns(appName);
}
