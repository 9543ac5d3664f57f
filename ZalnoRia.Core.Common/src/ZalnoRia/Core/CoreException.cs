namespace ZalnoRia.Core;

/// <summary>An error raised by the core helpers, usually wrapping the exception that caused it.</summary>
public class CoreException : Exception
{
    public CoreException(string message) : base(message)
    {
    }

    public CoreException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
