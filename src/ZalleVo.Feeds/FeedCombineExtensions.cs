/*
 * Adds combinators over feeds. CombineWith joins two or three feeds of different types through a
 * selector, Merge collects same-typed feeds into a list, and Switch picks one of two feeds by a
 * boolean feed's value. CombineWith builds a deferred feed whose loader awaits every input, then
 * subscribes one shared handler to all inputs so the combined state and value follow later
 * changes. The returned handle attaches the unsubscribe action to the combined feed.
 * WaitForValueAsync backs every wait, returning a present value or error at once or waiting for
 * the next one.
 */
using System.Windows.Input;

namespace ZalleVo.Feeds;
public static class FeedCombineExtensions
{
    /// <summary>
    /// Fire-and-forget reload used inside event handlers; only cancellation and disposal exceptions
    /// are caught.
    /// </summary>
    private static async void SafeRefreshAsync<T>(Feed<T> feed)
    {
        try
        {
            await feed.RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            // Expected when feed is disposed
        }
        catch (ObjectDisposedException)
        {
            // Expected when feed is disposed
        }
    }

    public static CombinedFeedHandle<TResult> CombineWith<T1, T2, TResult>(
       this Feed<T1> feed1,
       Feed<T2> feed2,
       Func<T1, T2, TResult> selector)
    {
        return CombineWithInternal(feed1, feed2, selector, null);
    }

    /// <summary>
    /// Same as the three-argument form, but passes the command through to the created feed.
    /// </summary>
    public static CombinedFeedHandle<TResult> CombineWith<T1, T2, TResult>(
        this Feed<T1> feed1,
        Feed<T2> feed2,
        Func<T1, T2, TResult> selector,
        ICommand refreshCommand)
    {
        return CombineWithInternal(feed1, feed2, selector, refreshCommand);
    }

    // Internal implementation that both overloads call
    private static CombinedFeedHandle<TResult> CombineWithInternal<T1, T2, TResult>(
        Feed<T1> feed1,
        Feed<T2> feed2,
        Func<T1, T2, TResult> selector,
        ICommand? refreshCommand)
    {
        // Create a feed that waits for both inputs
        var combinedFeed = Feed<TResult>.CreateDeferred(async ct =>
        {
            // Both waits start before either is awaited, so the inputs are watched concurrently.
            // Reading Result after WhenAll does not block because both tasks have finished.
            var task1 = WaitForValueAsync(feed1, ct);
            var task2 = WaitForValueAsync(feed2, ct);

            await Task.WhenAll(task1, task2);

            return selector(task1.Result, task2.Result);
        }, refreshCommand!);

        // Subscribe to state changes
        EventHandler<FeedStateChangedEventArgs> handler = (sender, e) =>
        {
            // One handler serves both inputs, so any input change recomputes state from both
            // feeds, not just from the sender.
            UpdateCombinedFeedState();

            // If both have values, update the combined value
            if (e.NewState.HasFlag(FeedState.HasValue) && 
                feed1.HasValue && feed2.HasValue &&
                !feed1.IsLoading && !feed2.IsLoading)
            {
                // Reached only when both inputs hold values and neither is loading, so the handler
                // does not build a value from an input mid-refresh; a selector throw falls back to
                // a reload.
                try
                {
                    var result = selector(feed1.Value, feed2.Value);
                    combinedFeed.UpdateValue(result);
                }
                catch
                {
                    SafeRefreshAsync(combinedFeed);
                }
            }
            // If either has an error and neither is loading, trigger retry
            else if (e.NewState.HasFlag(FeedState.HasError) && !feed1.IsLoading && !feed2.IsLoading)
            {
                // Errors trigger a reload only once no input is loading, so a reload is not
                // started while an input is still retrying.
                SafeRefreshAsync(combinedFeed);
            }

            // Example: feed1 loading and feed2 erroring gives Retrying. Both idle with feed2
            // erroring, while the combined feed holds a value and no error, gives HasValue.
            void UpdateCombinedFeedState()
            {
                var hasLoading = feed1.IsLoading || feed2.IsLoading;
                var hasBothValues = feed1.HasValue && feed2.HasValue;
                var hasAnyError = feed1.HasError || feed2.HasError;

                FeedState newState;

                if (hasLoading && hasBothValues)
                {
                    newState = FeedState.Refreshing;
                }
                else if (hasLoading && hasAnyError)
                {
                    newState = FeedState.Retrying;
                }
                else if (hasLoading)
                {
                    newState = FeedState.Loading;
                    // Preserve existing flags
                    if (combinedFeed.HasValue)
                        newState |= FeedState.HasValue;
                    else if (combinedFeed.HasError)
                        newState |= FeedState.HasError;
                }
                else if (hasAnyError)
                {
                    newState = combinedFeed.HasError ? FeedState.HasError :
                              combinedFeed.HasValue ? FeedState.HasValue : FeedState.Undefined;
                }
                else if (hasBothValues)
                {
                    newState = combinedFeed.HasValue ? FeedState.HasValue : combinedFeed.State;
                }
                else
                {
                    newState = FeedState.Undefined;
                }

                if (combinedFeed.State != newState)
                {
                    combinedFeed.UpdateState(newState);
                }
            }
        };

        // The handler is subscribed before the initial check, so a change arriving between
        // creation and that check is still handled.
        feed1.StateChanged += handler;
        feed2.StateChanged += handler;

        // Initial state
        if (feed1.HasValue && feed2.HasValue && !feed1.IsLoading && !feed2.IsLoading)
        {
            // Seeds the value synchronously when both inputs are ready at creation; a throwing
            // selector leaves the combined feed untouched.
            try
            {
                var result = selector(feed1.Value, feed2.Value);
                combinedFeed.UpdateValue(result);
            }
            catch
            {
                // Will be handled on first access
            }
        }
        else if (feed1.IsLoading || feed2.IsLoading)
        {
            // An input loading at creation marks the combined feed Loading; otherwise it keeps the
            // state CreateDeferred gave it.
            combinedFeed.UpdateState(FeedState.Loading);
        }

        // Cleanup method
        void Cleanup()
        {
            // Removes the shared handler from both inputs, so once this cleanup runs the inputs no
            // longer drive the combined feed.
            feed1.StateChanged -= handler;
            feed2.StateChanged -= handler;
        }

        return new CombinedFeedHandle<TResult>(combinedFeed, Cleanup);
    }

    public static CombinedFeedHandle<TResult> CombineWith<T1, T2, T3, TResult>(
       this Feed<T1> feed1,
       Feed<T2> feed2,
       Feed<T3> feed3,
       Func<T1, T2, T3, TResult> selector)
    {
        return CombineWithInternal(feed1, feed2, feed3, selector, null);
    }

    public static CombinedFeedHandle<TResult> CombineWith<T1, T2, T3, TResult>(
        this Feed<T1> feed1,
        Feed<T2> feed2,
        Feed<T3> feed3,
        Func<T1, T2, T3, TResult> selector,
        ICommand refreshCommand)
    {
        return CombineWithInternal(feed1, feed2, feed3, selector, refreshCommand);
    }

    // Internal implementation that both overloads call
    private static CombinedFeedHandle<TResult> CombineWithInternal<T1, T2, T3, TResult>(
        Feed<T1> feed1,
        Feed<T2> feed2,
        Feed<T3> feed3,
        Func<T1, T2, T3, TResult> selector,
        ICommand? refreshCommand)
    {
        // Three-input form of the same pattern: the loader waits on all three inputs concurrently
        // and passes their values to the selector in argument order.
        var combinedFeed = Feed<TResult>.CreateDeferred(async ct =>
        {
            var task1 = WaitForValueAsync(feed1, ct);
            var task2 = WaitForValueAsync(feed2, ct);
            var task3 = WaitForValueAsync(feed3, ct);

            await Task.WhenAll(task1, task2, task3);

            return selector(task1.Result, task2.Result, task3.Result);
        }, refreshCommand!);

        // Shared by all three inputs. A value update needs all three values and no input loading,
        // and errors reload only when none is loading.
        EventHandler<FeedStateChangedEventArgs> handler = (sender, e) =>
        {
            UpdateCombinedFeedState();

            if (e.NewState.HasFlag(FeedState.HasValue) &&
                feed1.HasValue && feed2.HasValue && feed3.HasValue &&
                !feed1.IsLoading && !feed2.IsLoading && !feed3.IsLoading)
            {
                try
                {
                    var result = selector(feed1.Value, feed2.Value, feed3.Value);
                    combinedFeed.UpdateValue(result);
                }
                catch
                {
                    SafeRefreshAsync(combinedFeed);
                }
            }
            else if (e.NewState.HasFlag(FeedState.HasError) &&
                    !feed1.IsLoading && !feed2.IsLoading && !feed3.IsLoading)
            {
                SafeRefreshAsync(combinedFeed);
            }

            void UpdateCombinedFeedState()
            {
                var hasLoading = feed1.IsLoading || feed2.IsLoading || feed3.IsLoading;
                var hasAllValues = feed1.HasValue && feed2.HasValue && feed3.HasValue;
                var hasAnyError = feed1.HasError || feed2.HasError || feed3.HasError;

                FeedState newState;

                if (hasLoading && hasAllValues)
                {
                    newState = FeedState.Refreshing;
                }
                else if (hasLoading && hasAnyError)
                {
                    newState = FeedState.Retrying;
                }
                else if (hasLoading)
                {
                    // Keeps the previous value or error flag so stale data stays visible during a
                    // reload.
                    newState = FeedState.Loading;
                    if (combinedFeed.HasValue)
                        newState |= FeedState.HasValue;
                    else if (combinedFeed.HasError)
                        newState |= FeedState.HasError;
                }
                else if (hasAnyError)
                {
                    newState = combinedFeed.HasError ? FeedState.HasError :
                              combinedFeed.HasValue ? FeedState.HasValue : FeedState.Undefined;
                }
                else if (hasAllValues)
                {
                    newState = combinedFeed.HasValue ? FeedState.HasValue : combinedFeed.State;
                }
                else
                {
                    newState = FeedState.Undefined;
                }

                if (combinedFeed.State != newState)
                {
                    combinedFeed.UpdateState(newState);
                }
            }
        };

        feed1.StateChanged += handler;
        feed2.StateChanged += handler;
        feed3.StateChanged += handler;

        // Seeds the value when all three inputs are ready at creation; a selector exception is
        // discarded and the feed keeps its initial state.
        if (feed1.HasValue && feed2.HasValue && feed3.HasValue &&
            !feed1.IsLoading && !feed2.IsLoading && !feed3.IsLoading)
        {
            try
            {
                var result = selector(feed1.Value, feed2.Value, feed3.Value);
                combinedFeed.UpdateValue(result);
            }
            catch
            {
            }
        }
        else if (feed1.IsLoading || feed2.IsLoading || feed3.IsLoading)
        {
            combinedFeed.UpdateState(FeedState.Loading);
        }

        void Cleanup()
        {
            // Detaches the handler from all three inputs when the attached cleanup runs.
            feed1.StateChanged -= handler;
            feed2.StateChanged -= handler;
            feed3.StateChanged -= handler;
        }

        return new CombinedFeedHandle<TResult>(combinedFeed, Cleanup);
    }

    /// <summary>
    /// Values are listed in the order the feeds were passed, so Merge(a, b, c) with values 1, 2, 3
    /// yields [1, 2, 3]. An empty call throws from CombinedFeed's validation.
    /// </summary>
    public static CombinedFeed<T, List<T>> Merge<T>(params Feed<T>[] feeds)
    {
        return CombinedFeed<T, List<T>>.Combine(values => values.ToList(), feeds);
    }

    /// <summary>
    /// Waits for the condition's value, then for the chosen feed's value. Nothing subscribes to the
    /// condition afterwards, so a later change selects the other feed only when this feed loads
    /// again.
    /// </summary>
    public static Feed<T> Switch<T>(
        this Feed<bool> conditionFeed,
        Feed<T> trueFeed,
        Feed<T> falseFeed)
    {
        return Feed<T>.Create(async (ct) =>
        {
            var condition = await WaitForValueAsync(conditionFeed, ct);
            var selectedFeed = condition ? trueFeed : falseFeed;
            return await WaitForValueAsync(selectedFeed, ct);
        });
    }

    /// <summary>
    /// Returns the current value or rethrows the stored error at once; otherwise it waits for the
    /// first state change carrying a value or error, or for cancellation. The handler is added
    /// before the checks, so a change between check and await still completes the task.
    /// </summary>
    private static async Task<T> WaitForValueAsync<T>(Feed<T> feed, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<T>();

        void OnStateChanged(object? sender, FeedStateChangedEventArgs e)
        {
            if (e.NewState.HasFlag(FeedState.HasValue))
            {
                tcs.TrySetResult(feed.Value!);
            }
            else if (e.NewState.HasFlag(FeedState.HasError) && feed.Error != null)
            {
                tcs.TrySetException(feed.Error);
            }
        }

        feed.StateChanged += OnStateChanged;
        try
        {
            // If feed already has a value or an error, return or throw it
            if (feed.HasValue)
                return feed.Value!;

            if (feed.HasError && feed.Error != null)
                throw feed.Error;

            // The registration is disposed when the method returns, so a token cancelled after
            // completion has no effect on the task.
            using var registration = ct.Register(() => tcs.TrySetCanceled(ct));
            return await tcs.Task;
        }
        finally
        {
            feed.StateChanged -= OnStateChanged;
        }
    }
}

/// <summary>
/// Wraps a combined feed and forwards each IFeed member to it. Its constructor attaches the
/// unsubscribe action to that feed, and the implicit conversion lets it be passed wherever a
/// Feed&lt;T&gt; is expected.
/// </summary>
public sealed class CombinedFeedHandle<T> : IFeed<T>
{
    public CombinedFeedHandle(Feed<T> feed, Action cleanup)
    {
        Feed = InitializeFeed(feed, cleanup);
    }

    public Feed<T> Feed { get; }

    private static Feed<T> InitializeFeed(Feed<T> feed, Action cleanup)
    {
        // Attaches the cleanup to the feed itself, not to this wrapper, so it goes with the feed
        // that the conversion hands out.
        feed.AttachCleanupAction(cleanup);

        return feed;
    }

    // IFeed<T> Implementation - delegate to the Feed for proper interface implementation
    public FeedState State => Feed.State;

    public bool IsLoading => Feed.IsLoading;

    public bool HasError => Feed.HasError;

    public bool HasValue => Feed.HasValue;

    public T Value => Feed.Value;

    public Exception? Error => Feed.Error;

    public bool IsPaused => Feed.IsPaused;

    // Events - hook into Feed's events
    public event EventHandler<FeedStateChangedEventArgs>? StateChanged
    {
        add => Feed.StateChanged += value;
        remove => Feed.StateChanged -= value;
    }

    public event EventHandler<bool>? PausedChanged
    {
        add => Feed.PausedChanged += value;
        remove => Feed.PausedChanged -= value;
    }

    // Methods - delegate directly to Feed
    public Task RefreshAsync() => Feed.RefreshAsync();

    public void Pause() => Feed.Pause();

    public void Resume() => Feed.Resume();

    public bool TogglePause() => Feed.TogglePause();

    // Implicit conversion to Feed<T>
    public static implicit operator Feed<T>(CombinedFeedHandle<T> handle) => handle.Feed;
}
