/*
 * Carries a login token with its expiry; the extensions decide whether the token can still be
 * used.
 */
using System.ComponentModel.DataAnnotations;

namespace FENDANIA.Models.Shared;

public class AuthenticatedApp
{
	public string? Username { get; set; }
	public string? Token { get; set; }
	public DateTime? Expires { get; set; }
}

public static class AuthenticatedAppExtensions
{
	/// <summary>
	/// A null app or a null expiry counts as expired. Expires is compared with UtcNow, so it has to
	/// hold a UTC time.
	/// </summary>
	public static bool HasTokenExpired( this AuthenticatedApp? authApp ) => authApp?.Expires == null || DateTime.UtcNow > authApp.Expires.Value;
	public static bool IsTokenValid( this AuthenticatedApp? authApp ) => !string.IsNullOrEmpty( authApp?.Token ) && !authApp.HasTokenExpired();
}
