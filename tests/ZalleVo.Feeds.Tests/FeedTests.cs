/*
 * Checks Feed<T> creation, loading states, refresh, errors, pausing, cancellation, disposal and
 * async-stream sources. Load and Until are shared with the other test classes. Load gives a value
 * after a short cancellable delay. Until turns a state condition into an awaitable task. Stream
 * yields counted values at fixed intervals and can end by throwing.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;

namespace ZalleVo.Feeds.Tests;

public class FeedTests
{
    /// <summary>
    /// Waits 20 ms, honouring cancellation, then returns the value, so a feed spends a short time
    /// loading.
    /// </summary>
    internal static async Task<T> Load<T>(T value, CancellationToken ct)
    {
        await Task.Delay(20, ct);
        return value;
    }

    internal static Task Until<T>(IFeed<T> feed, Func<IFeed<T>, bool> condition)
    {
        // Continuations run asynchronously, so a StateChanged handler that completes this task
        // does not run the awaiting test inline inside the feed's event raise.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        feed.StateChanged += (_, _) =>
        {
            if (condition(feed)) done.TrySetResult();
        };
        // Checks once after subscribing, so a condition that is already true does not wait for a
        // state change that may never come. TrySetResult tolerates the handler completing the task
        // too.
        if (condition(feed)) done.TrySetResult();
        // Fails after five seconds instead of hanging the test run.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Yields count values starting at first, 50 ms apart, then throws error if one is given.
    /// EnumeratorCancellation passes the enumerator's token into ct.
    /// </summary>
    private static async IAsyncEnumerable<int> Stream(int first, int count, Exception? error = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        for (int i = 0; i < count; i++)
        {
            await Task.Delay(50, ct);
            yield return first + i;
        }
        if (error != null) throw error;
    }

    [Fact]
    public async Task Create_LoadsAtOnce_RefreshKeepsStaleValue_AndNotifiesRefreshCommand()
    {
        var loads = 0;
        var command = new RelayCommand(() => { });
        var notified = 0;
        command.CanExecuteChanged += (_, _) => notified++;
        // Each load returns the next count: 1 on creation, 2 on refresh.
        var feed = Feed<int>.Create(ct => Load(++loads, ct), command);

        Assert.Equal(FeedState.Loading, feed.State);
        Assert.Equal(1, await feed);
        Assert.Equal(FeedState.HasValue, feed.State);

        var states = new List<(FeedState, int)>();
        feed.StateChanged += (_, e) => states.Add((e.NewState, feed.Value));
        await feed.RefreshAsync();
        // Refresh keeps the stale value 1 while in Refreshing, then shows 2.
        Assert.Equal([(FeedState.Refreshing, 1), (FeedState.HasValue, 2)], states);
        // The command is expected to be notified four times across the initial load and the
        // refresh.
        Assert.Equal(4, notified);
    }

    [Fact]
    public async Task CreateDeferred_WaitsForRefresh_AndFromValueOrFromErrorAreReady()
    {
        var feed = Feed<int>.CreateDeferred(ct => Load(5, ct));
        Assert.Equal(FeedState.Undefined, feed.State);
        await feed.RefreshAsync();
        Assert.Equal(5, feed.Value);

        Assert.Equal(3, await Feed<int>.FromValue(3));
        // Runs on the thread pool with a timeout, so an await on a null value that never completes
        // fails rather than hangs.
        var awaitNull = Task.Run(async () => await Feed<string?>.FromValue(null));
        Assert.Null(await awaitNull.WaitAsync(TimeSpan.FromSeconds(5)));
        // Awaiting a feed made from an error rethrows that error.
        await Assert.ThrowsAsync<TimeoutException>(async () => await Feed<int>.FromError(new TimeoutException()));
    }

    [Fact]
    public async Task FailingLoad_HasError_AwaitThrows_AndRetryKeepsTheError()
    {
        var feed = Feed<int>.Create(async ct =>
        {
            await Task.Delay(20, ct);
            throw new InvalidOperationException("down");
        });

        // Awaiting the failed feed throws the loader's exception, and Error then holds that same
        // instance.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(async () => await feed);
        Assert.Equal(FeedState.HasError, feed.State);
        Assert.Same(error, feed.Error);

        var states = new List<(FeedState, Exception?)>();
        feed.StateChanged += (_, e) => states.Add((e.NewState, feed.Error));
        await feed.RefreshAsync();
        // A refresh after an error first reports Retrying while keeping the old error.
        Assert.Equal((FeedState.Retrying, error), states[0]);
        Assert.Equal(FeedState.HasError, states[1].Item1);

        var loads = 0;
        // Only the first load succeeds, with 1, and every later one fails, so the refresh puts an
        // error on top of a value.
        var stale = Feed<int>.Create(ct => loads++ == 0 ? Load(1, ct) : Task.FromException<int>(new IOException()));
        await stale;
        await stale.RefreshAsync();
        // State is a flags value: the failed refresh keeps the stale 1 and adds HasError.
        Assert.Equal(FeedState.HasValue | FeedState.HasError, stale.State);
        Assert.Equal(1, stale.Value);
    }

    [Fact]
    public void Pause_IgnoresUpdates_UntilResumed()
    {
        var feed = Feed<int>.FromValue(1);
        var paused = new List<bool>();
        feed.PausedChanged += (_, p) => paused.Add(p);

        // Updates while paused are held back, so Value stays 1.
        feed.Pause();
        feed.UpdateValue(2);
        Assert.Equal(1, feed.Value);
        // Toggling from paused resumes and returns false, and the update to 3 then applies. The
        // extra Resume on a running feed raises no event, so only true and false are recorded.
        Assert.False(feed.TogglePause());
        feed.UpdateValue(3);
        feed.Resume();

        Assert.Equal(3, feed.Value);
        Assert.Equal([true, false], paused);
    }

    [Fact]
    public async Task Select_TransformsTheLoadedValue()
    {
        var feed = Feed<int>.Create(ct => Load(4, ct));
        Assert.Equal("8", await feed.Select(v => (v * 2).ToString()));

        var connections = 0;
        // Counts connections to show that Select reads the stream once: 1 * 4 = 4, doubled to 8.
        var live = Feed<int>.FromAsyncEnumerable(ct => Stream(++connections * 4, 1, ct: ct));
        Assert.Equal("8", await live.Select(v => (v * 2).ToString()));
        Assert.Equal(1, connections);
    }

    [Fact]
    public async Task Cancel_StopsTheLoad_AndLeavesThePreviousState()
    {
        var feed = Feed<int>.CreateDeferred(async ct =>
        {
            // Never finishes unless cancelled.
            await Task.Delay(Timeout.Infinite, ct);
            return 1;
        });

        var refresh = feed.RefreshAsync();
        Assert.True(feed.IsLoading);
        // Cancel ends the pending refresh without it throwing and returns the feed to Undefined.
        feed.Cancel();
        await refresh;
        Assert.Equal(FeedState.Undefined, feed.State);

        // A load cancelled by a later refresh leaves the refresh's Loading state alone
        var slow = Feed<int>.CreateDeferred(async ct =>
        {
            // The delay in finally makes the first load end only after the second refresh has
            // started.
            try { await Task.Delay(Timeout.Infinite, ct); }
            finally { await Task.Delay(20, CancellationToken.None); }
            return 1;
        });
        var first = slow.RefreshAsync();
        // The second refresh cancels the first, and the first completes while the second is still
        // loading.
        var second = slow.RefreshAsync();
        await first;
        // The cancelled first load has not overwritten the second refresh's Loading state.
        Assert.True(slow.IsLoading);
        slow.Cancel();
        await second;
    }

    [Fact]
    public async Task Dispose_RunsTheCleanup_AndLaterCallsThrow()
    {
        var token = CancellationToken.None;
        var feed = Feed<int>.FromAsyncEnumerable(ct =>
        {
            // Captures the stream's token so the test can check that disposal cancels it.
            token = ct;
            return Stream(1, 100, ct: ct);
        });
        Assert.Equal(1, await feed);

        feed.Dispose();

        Assert.True(token.IsCancellationRequested);
        // Later calls on the disposed feed throw ObjectDisposedException.
        Assert.Throws<ObjectDisposedException>(feed.Pause);
        Assert.Throws<ObjectDisposedException>(() => feed.UpdateValue(5));
        await Assert.ThrowsAsync<ObjectDisposedException>(feed.RefreshAsync);
    }

    [Fact]
    public async Task FromAsyncEnumerable_TakesFirstItem_ThenUpdates_AndErrorMidStreamIsHasError()
    {
        // Streams 1, 2 and 3, then throws an IOException.
        var feed = Feed<int>.FromAsyncEnumerable(Stream(1, 3, new IOException("lost")));
        var values = new List<int>();
        feed.StateChanged += (_, e) =>
        {
            if (e.NewState == FeedState.HasValue) values.Add(feed.Value);
        };

        await Until(feed, f => f.HasError);
        // Each item arrives as a HasValue state, and the error after the last item turns the feed
        // to HasError.
        Assert.Equal([1, 2, 3], values);
        Assert.IsType<IOException>(feed.Error);

        var single = Feed<int>.FromAsyncEnumerable(Stream(5, 1));
        await single;
        // Refreshing a feed built from one stream instance keeps the value 5.
        await single.RefreshAsync();
        Assert.Equal(5, single.Value);

        // A stream that ends with no items fails with InvalidOperationException.
        var empty = Feed<int>.FromAsyncEnumerable(Stream(1, 0));
        await Until(empty, f => f.HasError);
        Assert.IsType<InvalidOperationException>(empty.Error);
        // A token that is already cancelled makes the feed fail with an OperationCanceledException
        // or a subclass of it.
        var cancelled = Feed<int>.FromAsyncEnumerable(Stream(1, 1), new CancellationToken(true));
        await Until(cancelled, f => f.HasError);
        Assert.IsAssignableFrom<OperationCanceledException>(cancelled.Error);
    }

    [Fact]
    public async Task FromAsyncEnumerableFactory_StreamsUpdates_AndRefreshReconnects()
    {
        var connections = 0;
        // Each connection starts at ten times its number: 10, 11, 12, then 20, 21, 22.
        var feed = Feed<int>.FromAsyncEnumerable(ct => Stream(++connections * 10, 3, ct: ct));

        Assert.Equal(10, await feed);
        // The await gives the first item, and later items keep arriving as updates.
        await Until(feed, f => f.Value == 12);

        // Refresh reconnects through the factory, hence 2 connections and values from 20.
        await feed.RefreshAsync();
        await Until(feed, f => f.Value == 22);
        Assert.Equal(2, connections);
    }
}
