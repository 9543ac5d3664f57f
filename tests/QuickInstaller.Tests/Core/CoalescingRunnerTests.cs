/*
 * Tests CoalescingRunner in two ways. Triggers that arrive during a run collapse into a single
 * follow-up run, and SupersedeAsync cancels the running operation through its token. Task
 * completion sources hold the first run open so that the extra calls happen while it is still
 * active.
 */
using ZalnoRia.Core.Common.Threading;

namespace QuickInstaller.Tests.Core;

[TestClass]
public class CoalescingRunnerTests
{
    [TestMethod]
    public async Task TriggersDuringARun_CoalesceIntoOneMoreRun()
    {
        var runs = 0;
        var firstRunStarted = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        using var runner = new CoalescingRunner(async _ =>
        {
            if (Interlocked.Increment(ref runs) == 1)
            {
                firstRunStarted.SetResult();
                await release.Task;
            }
        });

        runner.Trigger();
        await firstRunStarted.Task;
        runner.Trigger();
        runner.Trigger();
        runner.Trigger();
        release.SetResult();
        await runner.DrainAsync().WaitAsync(TimeSpan.FromSeconds(10));

        // One run for the first Trigger plus one more for the three triggers made during it: 2.
        runs.ShouldBe(2);
    }

    [TestMethod]
    public async Task Supersede_CancelsTheRunningOperation()
    {
        var cancelled = false;
        var started = new TaskCompletionSource();
        var calls = 0;
        using var runner = new CoalescingRunner(async token =>
        {
            if (Interlocked.Increment(ref calls) > 1)
                return;
            started.SetResult();
            try { await Task.Delay(Timeout.Infinite, token); }
            catch (OperationCanceledException) { cancelled = true; throw; }
        });

        runner.Trigger();
        await started.Task;
        await runner.SupersedeAsync().WaitAsync(TimeSpan.FromSeconds(10));

        cancelled.ShouldBeTrue();
        // calls reaching 2 shows a run followed the cancelled one; that second run returns at once
        // because of the counter.
        calls.ShouldBe(2);
    }
}
