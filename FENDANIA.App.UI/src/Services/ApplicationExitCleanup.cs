namespace FENDANIA.App.UI.Services;

public static class ApplicationExitCleanup
{
	/// <summary>
	/// Each step runs even if an earlier one throws; failures go to the observer, and observer or
	/// trace failures are swallowed so the loop never stops early.
	/// </summary>
	public static void Execute(IEnumerable<Action> cleanupSteps, Action<Exception> observeLocalFailure)
	{
		ArgumentNullException.ThrowIfNull(cleanupSteps);
		ArgumentNullException.ThrowIfNull(observeLocalFailure);

		foreach (var cleanupStep in cleanupSteps)
		{
			try
			{
				cleanupStep();
			}
			catch (Exception failure)
			{
				try
				{
					observeLocalFailure(failure);
				}
				catch (Exception observationFailure)
				{
					// Exit cleanup must not let the failure observer break the remaining cleanup or
					// the final termination request.
					try
					{
						System.Diagnostics.Trace.TraceError(
							$"Application exit cleanup failed, and recording that failure also failed. " +
							$"Cleanup: {failure}; Observer: {observationFailure}");
					}
					catch (Exception)
					{
						// If both the observer and its trace sink fail, proceeding to termination
						// remains the least-bad exit behavior.
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs every local cleanup step and then requests termination. A watchdog requests
	/// termination if the cleanup steps have not returned within the timeout.
	/// </summary>
	public static void ExecuteAndTerminate(
		IEnumerable<Action> cleanupSteps,
		Action<Exception> observeLocalFailure,
		Action terminateProcess,
		TimeSpan watchdogTimeout)
	{
		ArgumentNullException.ThrowIfNull(terminateProcess);
		ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(watchdogTimeout, TimeSpan.Zero);

		var terminationStarted = 0;
		Action terminate = () =>
		{
			// The exchange lets only the first caller, watchdog or finally block, run
			// terminateProcess, so termination is requested exactly once.
			if (Interlocked.Exchange(ref terminationStarted, 1) is 0)
			{
				terminateProcess();
			}
		};

		using var cleanupCompleted = new ManualResetEventSlim(false);
		Thread? watchdog = null;
		var watchdogStarted = false;
		try
		{
			watchdog = new Thread(() =>
			{
				// The watchdog terminates only if cleanup has not signalled within the timeout; a
				// timeout of zero or less is rejected earlier.
				if (!cleanupCompleted.Wait(watchdogTimeout))
				{
					terminate();
				}
			})
			{
				// As a background thread the watchdog cannot keep the process alive on its own.
				IsBackground = true,
				Name = "QuickInstaller exit watchdog"
			};
			watchdog.Start();
			watchdogStarted = true;

			Execute(cleanupSteps, observeLocalFailure);
		}
		finally
		{
			// Signalling first lets a waiting watchdog exit without terminating, then termination
			// is requested here whether cleanup returned or threw.
			cleanupCompleted.Set();
			terminate();
			if (watchdogStarted && watchdog is not null &&
				!ReferenceEquals(watchdog, Thread.CurrentThread))
			{
				// A Thread cannot join itself.
				watchdog.Join();
			}
		}
	}
}
