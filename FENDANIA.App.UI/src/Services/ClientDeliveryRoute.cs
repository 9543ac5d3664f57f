/*
 * Two routes for client delivery: direct, or through a backend stream.
 */
namespace FENDANIA.App.UI.Services;

public enum ClientDeliveryRoute
{
    Direct,

    BackendStream
}
