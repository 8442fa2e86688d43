/*
 * Runs SingleInstanceGuard twice in one process with a fresh GUID-based mutex and pipe name per
 * test, so tests cannot collide with each other or with a running copy of the program. The second
 * TryAcquire must return null and either signal the listening first instance through the pipe or,
 * with nobody listening, invoke its already-running callback.
 */
using Xunit;

namespace HDDAlert.Tests;

public sealed class SingleInstanceGuardTests
{
    private static string UniqueName() => "HDDAlert.Tests." + Guid.NewGuid().ToString("N");

    [Fact]
    public void SecondStartActivatesTheRunningInstance()
    {
        string mutexName = UniqueName(), pipeName = UniqueName();
        using var activated = new ManualResetEventSlim();
        var first = SingleInstanceGuard.TryAcquire(mutexName, pipeName, () => Assert.Fail("The first start is alone."));
        Assert.NotNull(first);
        first.StartListening(pipeName, activated.Set);

        var alreadyRunningCalled = false;
        var second = SingleInstanceGuard.TryAcquire(mutexName, pipeName, () => alreadyRunningCalled = true);

        Assert.Null(second);
        Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
        // The already-running callback is skipped when the running instance was reached.
        Assert.False(alreadyRunningCalled);
    }

    [Fact]
    public void SecondStartWithNobodyListeningReportsAlreadyRunning()
    {
        string mutexName = UniqueName(), pipeName = UniqueName();
        Assert.NotNull(SingleInstanceGuard.TryAcquire(mutexName, pipeName, () => { }));

        var alreadyRunningCalled = false;
        var second = SingleInstanceGuard.TryAcquire(mutexName, pipeName, () => alreadyRunningCalled = true);

        Assert.Null(second);
        Assert.True(alreadyRunningCalled);
    }
}
