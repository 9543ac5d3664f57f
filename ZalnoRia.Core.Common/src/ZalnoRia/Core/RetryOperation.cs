namespace ZalnoRia.Core;

/// <summary>
/// Runs an action again after an exception, up to a number of retries with a delay between
/// attempts. When exception types are given, only those (and types derived from them) are retried.
/// </summary>
public class RetryOperation
{
    private readonly List<Type> _retryExceptionTypes;
    private readonly int _retries;
    private readonly int _delayMilliseconds;

    public RetryOperation(List<Type> retryExceptionTypes, int retries, int delayMilliseconds)
    {
        _retryExceptionTypes = retryExceptionTypes;
        _retries = retries;
        _delayMilliseconds = delayMilliseconds;
    }

    public RetryOperation(Type retryExceptionType, int retries, int delayMilliseconds)
        : this([retryExceptionType], retries, delayMilliseconds)
    {
    }

    public RetryOperation(int retries, int delayMilliseconds)
        : this([], retries, delayMilliseconds)
    {
    }

    public void RetryAction(Action action) => RetryFunc(() =>
    {
        action();
        return true;
    });

    public T RetryFunc<T>(Func<T> func)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return func();
            }
            catch (Exception ex) when (attempt < _retries && IsRetried(ex))
            {
                Thread.Sleep(_delayMilliseconds);
            }
        }
    }

    /// <summary>The asynchronous form of <see cref="RetryAction"/>; cancellation ends the retries.</summary>
    public async Task RetryActionAsync(Func<Task> action, CancellationToken ct = default)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception ex) when (attempt < _retries && IsRetried(ex) && !ct.IsCancellationRequested)
            {
                await Task.Delay(_delayMilliseconds, ct);
            }
        }
    }

    private bool IsRetried(Exception ex)
        => _retryExceptionTypes.Count == 0 || _retryExceptionTypes.Any(type => type.IsInstanceOfType(ex));
}
