namespace FENDANIA.App.Web.Security;

/// <summary>Reads the service and sign-in addresses on every call, so a changed setting takes effect at once.</summary>
public sealed class ApiEndpointProvider(Func<Uri> baseAddress, Func<Uri> authorityAddress) : IApiEndpointProvider
{
	public Uri GetBaseAddress() => baseAddress();

	public Uri GetAuthorityAddress() => authorityAddress();
}
