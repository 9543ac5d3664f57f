using System.Threading;

namespace FENDANIA.App.Web.Security;

/// <summary>
/// Single source of truth for the authenticated user across the desktop shell.
/// </summary>
public interface IUserContextService
{
	/// <summary>
	/// The user who is signed in right now.
	/// </summary>
	UserContext Current { get; }
	/// <summary>
	/// Raised when the signed-in user changes; the argument may be null.
	/// </summary>
	event EventHandler<UserContext?> Changed;

	Task LoadFromStoreAsync(CancellationToken ct);
	Task EnsureAuthenticatedAsync(CancellationToken ct);
	Task LogoutAsync(CancellationToken ct);
}
