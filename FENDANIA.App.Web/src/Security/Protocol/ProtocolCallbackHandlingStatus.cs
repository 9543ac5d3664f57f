using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace FENDANIA.App.Web.Security.Protocol;

/// <summary>
/// The fixed result Quick Installer reports after relaying one protocol
/// callback.
/// </summary>
public enum ProtocolCallbackHandlingStatus
{
	/// <summary>
	/// The input was not a protocol callback at all.
	/// </summary>
	NotProtocolCallback,
	InvalidCallback,
	Forwarded,
	/// <summary>
	/// The callback was valid but nothing was there to receive it.
	/// </summary>
	ReceiverUnavailable,
	Cancelled,
	Failed,
}
