using System;
using System.Net;

namespace ZalnoRia.Core.Exceptions;

/// <summary>
/// Exception class, to capture all web connection related errors.
/// </summary>
public class ConnectionException : WebException
{
    /// <summary>
    /// Derives from WebException so existing WebException handlers also catch it.
    /// </summary>
    public ConnectionException(string message) : base(message)
    {
    }

    public ConnectionException(string message, Exception innerException) :
        base(message, innerException)
    {
    }
}
