namespace FENDANIA.App.Web.Security;

/// <summary>The signed-in user's tokens as the token store keeps them.</summary>
public sealed class StoredTokens
{
	public required string AccessToken { get; init; }
	public string? RefreshToken { get; init; }
	public DateTimeOffset ExpiresAtUtc { get; init; }
}
