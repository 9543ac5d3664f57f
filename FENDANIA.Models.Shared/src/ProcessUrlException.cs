/*
 * Exception that keeps a failed request's URL and content, and puts both into its message.
 */
namespace FENDANIA.Models.Shared;

#pragma warning disable CS1591

public class ProcessUrlException : Exception
{
    /// <summary>
    /// The message shows stringContent, while the Content property keeps the separate content
    /// argument.
    /// </summary>
    public ProcessUrlException(string message, string url, string content, string stringContent) : base($"{message}\r\nUrl: {url}\r\nContent:{stringContent}")
    {
        Url = url;
        Content = content;
    }

    public string Content { get; }
    public string Url { get; }
}
