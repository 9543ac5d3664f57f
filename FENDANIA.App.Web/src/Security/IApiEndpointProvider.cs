/*
 * Supplies the API base address and the login authority address.
 */
namespace FENDANIA.App.Web.Security
{
	public interface IApiEndpointProvider
	{
		Uri GetBaseAddress();
		Uri GetAuthorityAddress();
	}
}
