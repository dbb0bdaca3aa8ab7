/*
 * Checks that calls made while one runs collapse to the last one. Call 1 blocks until released,
 * and calls 2 and 3 arrive meanwhile. Only 3 runs next, giving [1, 3].
 */
using System.Collections.Generic;
using System.Threading;
using Plugin.App.Services;
using Serilog.Core;
using Xunit;

namespace Plugin.App.Tests;

public class SyncLastCallExecutorTests
{
    [Fact]
    public void OfCallsMadeWhileOneRunsOnlyTheLastRunsNext()
    {
        var executor = new SyncLastCallExecutor(Logger.None);
        var release = new ManualResetEventSlim();
        var done = new ManualResetEventSlim();
        var ran = new List<int>();

        executor.Execute(() => { release.Wait(); ran.Add(1); }, "1");
        executor.Execute(() => ran.Add(2), "2");
        executor.Execute(() => { ran.Add(3); done.Set(); }, "3");
        release.Set();

        Assert.True(done.Wait(5000));
        // The pause gives a dropped call 2 time to appear if it ran late.
        Thread.Sleep(100);
        Assert.Equal([1, 3], ran);
    }
}
