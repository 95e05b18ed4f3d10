/*
 * Checks that combined feeds compute a value from several source feeds, follow their updates, wait
 * for loading sources, surface source errors and stop following after disposal. Sources come from
 * the shared Load and Until helpers in FeedTests. Results are awaited directly or through the Feed
 * property of the combined result.
 */
using CommunityToolkit.Mvvm.Input;
using static ZalleVo.Feeds.Tests.FeedTests;

namespace ZalleVo.Feeds.Tests;

public class CombinedFeedTests
{
    [Fact]
    public async Task Combine_ComputesFromAllSources_FollowsUpdates_RefreshesSources_AndStopsAfterDispose()
    {
        var loads = 0;
        // Counts loader calls so the refresh below can be shown to reload this source: one load at
        // creation plus one on refresh gives 2.
        var a = Feed<int>.Create(ct =>
        {
            loads++;
            return Load(1, ct);
        });
        var b = Feed<int>.Create(ct => Load(2, ct));
        // Waits for both sources to hold values, so the combined sum starts at 1 + 2 = 3 with no
        // loading of its own.
        await Task.WhenAll(Until(a, f => f.HasValue), Until(b, f => f.HasValue));
        var sum = CombinedFeed<int, int>.Combine(values => values.Sum(), a, b);

        Assert.Equal(3, sum.Value);
        // Updating a source recomputes at once: 10 + 2 = 12.
        a.UpdateValue(10);
        Assert.Equal(12, sum.Value);

        var states = new List<FeedState>();
        sum.StateChanged += (_, e) => states.Add(e.NewState);
        // Refresh reloads the sources, so a goes back to its loaded 1 and the sum back to 3, with
        // Refreshing as the first reported state.
        await sum.RefreshAsync();
        Assert.Equal(2, loads);
        Assert.Equal(FeedState.Refreshing, states[0]);
        Assert.Equal(3, sum.Value);

        sum.Dispose();
        // After disposal the sum no longer follows a, so it stays 3.
        a.UpdateValue(100);
        Assert.Equal(3, sum.Value);
    }

    [Fact]
    public async Task CombineOverloads_AndMerge_WaitForLoadingSources()
    {
        var command = new RelayCommand(() => { });
        var notified = 0;
        command.CanExecuteChanged += (_, _) => notified++;
        var a = Feed<int>.FromValue(3);
        // A deferred source stays unloaded until the refresh below, so every combination over it
        // is expected to be loading until then.
        var b = Feed<int>.CreateDeferred(ct => Load(4, ct));

        var product = CombinedFeed<int, int>.Combine(a, b, (x, y) => x * y);
        // This overload also takes the command; its CanExecuteChanged only has to fire at least
        // once.
        var max = CombinedFeed<int, int>.Combine(values => values.Max(), command, a, b);
        var merged = FeedCombineExtensions.Merge(a, b);
        Assert.True(product.IsLoading);

        await b.RefreshAsync();
        Assert.Equal(12, await product.Feed);
        Assert.Equal(4, await max.Feed);
        // Merge yields the source values in source order.
        Assert.Equal([3, 4], await merged.Feed);
        Assert.True(notified > 0);
    }

    [Fact]
    public async Task Combine_ShowsTheErrorOfAFailingSource()
    {
        var a = Feed<int>.FromValue(3);
        var b = Feed<int>.Create(async ct =>
        {
            await Task.Delay(20, ct);
            throw new InvalidOperationException("down");
        });

        var sum = CombinedFeed<int, int>.Combine(values => values.Sum(), a, b);

        // The sum takes on the source's error once b fails after its delay.
        await Until(sum, f => f.HasError);
        Assert.IsType<InvalidOperationException>(sum.Error);

        // A source that has already failed makes the combination fail at once, with no waiting.
        var failed = CombinedFeed<int, int>.Combine(values => values.Sum(), a, Feed<int>.FromError(new IOException()));
        Assert.Equal(FeedState.HasError, failed.State);
    }

    [Fact]
    public void CombineWith_ComputesAtOnce_FollowsUpdates_AndDetachesWhenDisposed()
    {
        var a = Feed<int>.FromValue(2);
        var b = Feed<int>.FromValue(3);
        // Both FromValue sources are ready, so the handle holds 2 + 3 = 5 without awaiting.
        var handle = a.CombineWith(b, (x, y) => x + y);
        Assert.Equal(5, handle.Value);

        b.UpdateValue(10);
        // The handle converts implicitly to a Feed<int> showing the same value, 2 + 10 = 12.
        Feed<int> feed = handle;
        Assert.Equal(12, feed.Value);

        // Disposing the handle's feed detaches it, so the later update of a to 100 leaves 12.
        handle.Feed.Dispose();
        a.UpdateValue(100);
        Assert.Equal(12, handle.Value);
    }

    [Fact]
    public async Task CombineWithThree_IsLoadingWhileASourceLoads()
    {
        var loading = Feed<int>.Create(ct => Load(1, ct));
        // The sum of three stays loading until the last source finishes, then gives 2 + 3 + 1 = 6.
        var three = Feed<int>.FromValue(2).CombineWith(Feed<int>.FromValue(3), loading, (x, y, z) => x + y + z);

        Assert.True(three.IsLoading);
        Assert.Equal(6, await three.Feed);
    }

    [Fact]
    public async Task Switch_PicksAFeedByTheCondition()
    {
        var condition = Feed<bool>.Create(ct => Load(false, ct));
        // A false condition picks the second feed. A failed condition makes the switched feed
        // fail.
        Assert.Equal("off", await condition.Switch(Feed<string>.FromValue("on"), Feed<string>.FromValue("off")));
        var failed = Feed<bool>.FromError(new IOException()).Switch(Feed<string>.FromValue("on"), Feed<string>.FromValue("off"));
        Assert.Equal(FeedState.HasError, failed.State);
    }
}
