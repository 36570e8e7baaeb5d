/*
 * Checks the shared static transfer queue with local jobs: progress and completion, the cap on
 * jobs running at once, in-order running for jobs with the same site key, pause and cancel through
 * a PauseGate, and how failures are recorded and cleared. Items is shared across tests, so each
 * test finds its own item by reference or by name.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class TransferQueueTests
{
    [Fact]
    public async Task LocalJobRunsWithProgressAndIsReportedDone()
    {
        TransferItem? done = null;
        Action<TransferItem> onDone = i => done = i;
        // ItemDone is a static event; the finally removes the handler so that later tests do not
        // call it.
        TransferManager.ItemDone += onDone;
        try
        {
            var item = await TransferManager.EnqueueLocalAsync("copia", "→", async (p, ct) =>
            {
                p.Report(40);
                await Task.Yield();
            }, target: "/tmp/x/y.txt");
            Assert.Equal(TransferState.Done, item.State);
            // The job reported 40, but the item ends at 100 once it completes. Folder is the
            // target's parent directory.
            Assert.Equal(100, item.Percent);
            Assert.Equal("/tmp/x", item.Folder);
            Assert.Same(item, done);
            Assert.Contains(item, TransferManager.Items);
        }
        finally { TransferManager.ItemDone -= onDone; }
    }

    [Fact]
    public async Task NoMoreThanTheLocalSlotsRunAtOnce()
    {
        int running = 0, peak = 0;
        var release = new TaskCompletionSource();
        var jobs = Enumerable.Range(0, TransferManager.LocalSlots + 2).Select(i =>
            TransferManager.EnqueueLocalAsync("job" + i, "→", async (p, ct) =>
            {
                int now = Interlocked.Increment(ref running);
                lock (release) peak = Math.Max(peak, now);
                await release.Task;
                Interlocked.Decrement(ref running);
            })).ToList();
        // After 300 ms, exactly LocalSlots jobs have started and the two extra ones wait as
        // Queued.
        await Task.Delay(300);
        Assert.Equal(TransferManager.LocalSlots, running);
        Assert.Contains(TransferManager.Items, i => i.State == TransferState.Queued);
        release.SetResult();
        await Task.WhenAll(jobs);
        Assert.Equal(TransferManager.LocalSlots, peak);
    }

    [Fact]
    public async Task JobsOfOneSiteRunInOrder()
    {
        var order = new List<int>();
        var jobs = Enumerable.Range(0, 3).Select(i =>
            TransferManager.EnqueueLocalAsync("s" + i, "JPG", async (p, ct) =>
            {
                lock (order) order.Add(i);
                // Job 0 waits longest (90 ms) and job 2 shortest (30 ms), so without per-site
                // order the pairs would interleave.
                await Task.Delay(30 * (3 - i));
                lock (order) order.Add(i);
            }, siteKey: "/cartella")).ToList();
        await Task.WhenAll(jobs);
        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2 }, order);
    }

    [Fact]
    public async Task PauseHoldsTheJobAndCancelFailsItAsAnnullato()
    {
        var gate = new PauseGate();
        int steps = 0;
        var task = TransferManager.EnqueueLocalAsync("pausa", "→", async (p, ct) =>
        {
            while (true)
            {
                await gate.WaitAsync(ct);
                steps++;
                await Task.Delay(10, ct);
            }
        }, gate: gate);
        await Task.Delay(100);
        var item = TransferManager.Items.First(i => i.Name == "pausa");
        // TogglePause sets Paused and holds the job at the gate it was given; steps stay flat
        // until it is toggled again.
        item.TogglePause();
        Assert.Equal(TransferState.Paused, item.State);
        await Task.Delay(50);
        int held = steps;
        await Task.Delay(100);
        Assert.Equal(held, steps);
        item.TogglePause();
        await Task.Delay(100);
        Assert.True(steps > held);
        item.Cancel!();
        // Cancelling does not make the awaited task throw; the item is marked Failed with
        // "annullato".
        await task;
        Assert.Equal(TransferState.Failed, item.State);
        Assert.Equal("annullato", item.Error);
    }

    [Fact]
    public async Task FailureKeepsTheInnermostMessageAndClearRemovesFinished()
    {
        var item = await TransferManager.EnqueueLocalAsync("guasto", "→",
            (p, ct) => Task.FromException(new AggregateException(new IOException("disco pieno"))));
        Assert.Equal(TransferState.Failed, item.State);
        // The wrapping AggregateException is unwrapped to the IOException's message, and the
        // enqueue task completes without throwing.
        Assert.Equal("disco pieno", item.Error);
        Assert.True(TransferManager.HasFinished);
        TransferManager.ClearFinished();
        Assert.DoesNotContain(item, TransferManager.Items);
    }
}
