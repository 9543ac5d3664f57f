namespace ZalnoRia.Core.Windows.Configuration;

/// <summary>
/// A named mutex that only one copy of the program holds. Global makes it one copy per machine
/// rather than per signed-in session.
/// </summary>
public sealed class SingleProgramInstance : IDisposable
{
    private readonly Mutex _mutex;

    public SingleProgramInstance(bool global)
    {
        var name = $"{AppStartupInfo.ProductName}.SingleInstance";
        _mutex = new Mutex(false, global ? @"Global\" + name : name);
    }

    public bool IsSingleInstance { get; private set; }

    /// <summary>Waits up to the given time for a copy that is closing to release the mutex.</summary>
    public void WaitForSingleInstance(int milliseconds)
    {
        try
        {
            IsSingleInstance = IsSingleInstance || _mutex.WaitOne(milliseconds);
        }
        catch (AbandonedMutexException)
        {
            // the previous holder ended without releasing it: this copy now owns it
            IsSingleInstance = true;
        }
    }

    public void Dispose()
    {
        if (IsSingleInstance)
            _mutex.ReleaseMutex();
        IsSingleInstance = false;
        _mutex.Dispose();
    }
}
