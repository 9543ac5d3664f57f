/*
 * Helpers that walk an exception's inner chain and turn it into text. Some pick one exception out
 * of the chain: the first, the last or the innermost. One flattens all messages into a list. The
 * others format the type, any native error code, the message and an optional stack trace.
 * AllExceptionsToString calls AppendException again for each further exception and passes the text
 * built so far back in, so the entries pile up in order, separated by CRLF.
 */
using System.Diagnostics;

namespace ZalnoRia.Core;

public static class ExceptionExtensions
{
	/// <summary>
	/// Throws the exception.
	/// </summary>
	[Conditional("DEBUG")]
	public static void ThrowIfDebug(this Exception exception)
	{
		// Because of [Conditional("DEBUG")], calls to this method are removed when DEBUG is not
		// defined, so the throw happens only in debug builds.
		throw exception;
	}

	public static Exception GetMostInnerException(this Exception e)
	{
		// For an AggregateException, its last inner exception is taken, and then the
		// InnerException links are followed to their end. An exception with no inner exception
		// returns itself.
		if (e is AggregateException aggregate)
			e = aggregate.InnerExceptions.Last(); // Aggregate excpetion mostly has only 1 inner because of AsParallel()

		while (e.InnerException != null)
			e = e.InnerException;

		return e;
	}

	public static List<string> ExceptionsToStrings(this Exception e)
	{
		// The list is built depth-first: this exception's message comes first, then each
		// aggregated inner exception's list, then the list of InnerException.
		var allExceptions = new List<string> { e.Message };

		if (e is AggregateException ae)
			foreach (var innerAe in ae.InnerExceptions)
				allExceptions.AddRange(innerAe.ExceptionsToStrings());

		if (e.InnerException != null)
			allExceptions.AddRange(e.InnerException.ExceptionsToStrings());


		return allExceptions;
	}

	public static Exception GetInnerException(this Exception e)
	{
		// Goes down one level only: the first aggregated exception, else the direct inner
		// exception, else the exception itself.
		if (e is AggregateException aggregate)
			return aggregate.InnerExceptions.First(); // Aggregate excpetion mostly has only 1 inner because of AsParallel()

		return e.InnerException ?? e;
	}


	public static Exception GetException(this Exception e)
	{
		var inner = e as AggregateException;
		// Unlike GetInnerException, an exception that is not an aggregate comes back as itself
		// even when it has an inner exception.
		return inner?.InnerExceptions!.First() ?? e; //there is always only one anyway, because of the parallelization
	}


	public static string AppendException(this Exception exception, bool includeStackTrace = true, string? existingMessage = null)
	{
		// For example, existing "A" gives "A\r\n" followed by something like
		// "System.IO.IOException: msg".
		existingMessage = existingMessage == null ? string.Empty : existingMessage + "\r\n";
		var errorMesssage = $"{exception.GetType()}";
		if (exception is System.ComponentModel.Win32Exception nativeException)
			errorMesssage += $" NativeErrorCode={nativeException.NativeErrorCode}";
		errorMesssage += $": {exception.Message}";

		if (includeStackTrace)
			errorMesssage += $"\r\nStackTrace:\r\n{exception.StackTrace}";

		return existingMessage + errorMesssage;
	}

	public static string AllExceptionsToString(this Exception exception, bool includeStackTrace = true)
	{
		string message = exception.AppendException(includeStackTrace);

		// For an aggregate, only its direct InnerExceptions are added and their own chains are not
		// followed. Otherwise the loop walks the InnerException chain.
		if (exception is AggregateException ae)
		{
			foreach (var innerAe in ae.InnerExceptions)
				message = innerAe.AppendException(includeStackTrace, message);

			return message;
		}

		while (exception?.InnerException != null)
		{
			exception = exception.InnerException;
			message = exception.AppendException(includeStackTrace, message);
		}

		return message;
	}
}
