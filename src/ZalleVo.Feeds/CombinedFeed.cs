/*
 * Builds one result feed from several source feeds of the same element type. The result feed's
 * loader waits until every source has a value, then passes those values to a selector in source
 * order. The static Combine factories construct the instance and then subscribe to each source's
 * StateChanged. Later source changes therefore update the result's state and value without a full
 * reload. State, value, pause and event members forward to the result feed, while RefreshAsync
 * refreshes the sources. Dispose unsubscribes from the sources and cancels the result feed.
 */
using System.Windows.Input;

namespace ZalleVo.Feeds;
public sealed class CombinedFeed<TSource, TResult> : IFeed<TResult>, IDisposable
{
    /// <summary>
    /// Sources in the order their values reach the selector; index 0 is the first feed given to
    /// Combine.
    /// </summary>
    private readonly Feed<TSource>[] _sourceFeeds;
    private readonly Func<TSource[], TResult> _selector;
    /// <summary>
    /// Feed exposed to callers; both its loader and OnSourceFeedStateChanged write into it.
    /// </summary>
    private readonly Feed<TResult> _resultFeed;
    /// <summary>
    /// Set once by Dispose; RefreshAsync and the source handler check it so that late events are
    /// ignored.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so instances come only from the Combine factories, which call SetupEventHandlers
    /// right after construction.
    /// </summary>
    private CombinedFeed(Feed<TSource>[] sourceFeeds, Func<TSource[], TResult> selector, ICommand refreshCommand)
    {
        _sourceFeeds = sourceFeeds;
        _selector = selector;
        _resultFeed = InitializeFeed(sourceFeeds, selector, refreshCommand);
    }

    private static Feed<TResult> InitializeFeed(Feed<TSource>[] sourceFeeds, Func<TSource[], TResult> selector)
    {
        ArgumentNullException.ThrowIfNull(sourceFeeds);
        ArgumentNullException.ThrowIfNull(selector);

        if (sourceFeeds.Length == 0)
            throw new ArgumentException("At least one source feed is required", nameof(sourceFeeds));

        return Feed<TResult>.Create(async ct =>
        {
            var tasks = sourceFeeds.Select(feed => WaitForValueAsync(feed, ct)).ToArray();
            var results = await Task.WhenAll(tasks);
            return selector(results);
        });
    }

    /// <summary>
    /// Validation runs before the feed is built: a null array or selector throws, and so do zero
    /// sources, so an empty combination is never created.
    /// </summary>
    private static Feed<TResult> InitializeFeed(Feed<TSource>[] sourceFeeds, Func<TSource[], TResult> selector, ICommand refreshCommand)
    {
        ArgumentNullException.ThrowIfNull(sourceFeeds);
        ArgumentNullException.ThrowIfNull(selector);

        if (sourceFeeds.Length == 0)
            throw new ArgumentException("At least one source feed is required", nameof(sourceFeeds));

        return Feed<TResult>.Create(async ct =>
        {
            // Starts one wait per source at once, so a slow source does not hold back the others.
            // WhenAll returns values in source order, so sources A and B give [valueA, valueB],
            // and a faulted wait fails the whole load.
            var tasks = sourceFeeds.Select(feed => WaitForValueAsync(feed, ct)).ToArray();
            var results = await Task.WhenAll(tasks);
            return selector(results);
        }, refreshCommand);
    }

    /// <summary>
    /// Each factory calls this once; subscribing twice would run OnSourceFeedStateChanged twice per
    /// event.
    /// </summary>
    private void SetupEventHandlers()
    {
        foreach (var feed in _sourceFeeds)
        {
            feed.StateChanged += OnSourceFeedStateChanged;
        }
    }

    public Feed<TResult> Feed => _resultFeed;

    public FeedState State => _resultFeed.State;

    public bool IsLoading => _resultFeed.IsLoading;

    public bool HasError => _resultFeed.HasError;

    public bool HasValue => _resultFeed.HasValue;

    public TResult Value => _resultFeed.Value;

    public Exception? Error => _resultFeed.Error;

    public bool IsPaused => _resultFeed.IsPaused;

    /// <summary>
    /// Subscribers attach directly to the result feed, so they see its state changes, not those of
    /// the sources.
    /// </summary>
    public event EventHandler<FeedStateChangedEventArgs> StateChanged
    {
        add => _resultFeed.StateChanged += value;
        remove => _resultFeed.StateChanged -= value;
    }

    public event EventHandler<bool> PausedChanged
    {
        add => _resultFeed.PausedChanged += value;
        remove => _resultFeed.PausedChanged -= value;
    }

    public void Pause() => _resultFeed.Pause();

    public void Resume() => _resultFeed.Resume();

    public bool TogglePause() => _resultFeed.TogglePause();

    /// <summary>
    /// The params order sets the selector's array order; a null or empty array throws from
    /// InitializeFeed.
    /// </summary>
    public static CombinedFeed<TSource, TResult> Combine(Func<TSource[], TResult> selector, params Feed<TSource>[] sourceFeeds)
    {
        var combinedFeed = new CombinedFeed<TSource, TResult>(sourceFeeds, selector, null);
        combinedFeed.SetupEventHandlers();
        return combinedFeed;
    }

    public static CombinedFeed<TSource, TResult> Combine(Func<TSource[], TResult> selector, ICommand refreshCommand, params Feed<TSource>[] sourceFeeds)
    {
        var combinedFeed = new CombinedFeed<TSource, TResult>(sourceFeeds, selector, refreshCommand);
        combinedFeed.SetupEventHandlers();
        return combinedFeed;
    }

    /// <summary>
    /// Each typed feed is cast through object to Feed&lt;TSource&gt;, and the wrapping selector
    /// unpacks index 0 and index 1 back to T1 and T2.
    /// </summary>
    public static CombinedFeed<TSource, TResult> Combine<T1, T2>(Feed<T1> feed1, Feed<T2> feed2, Func<T1, T2, TResult> selector)
        where T1 : TSource
        where T2 : TSource
    {
        var sourceFeeds = new Feed<TSource>[] { (Feed<TSource>)(object)feed1, (Feed<TSource>)(object)feed2 };
        var combinedFeed = new CombinedFeed<TSource, TResult>(sourceFeeds, values => selector((T1)values[0]!, (T2)values[1]!), null);
        combinedFeed.SetupEventHandlers();
        return combinedFeed;
    }

    /// <summary>
    /// Refreshes all sources in parallel rather than the result feed; the result then follows
    /// through OnSourceFeedStateChanged as the sources report new values.
    /// </summary>
    public async Task RefreshAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var tasks = _sourceFeeds.Select(feed => feed.RefreshAsync());
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Runs on every source state change. It first recomputes the result state. Then, when the
    /// changed source now holds a value and every source does, it recomputes the value
    /// synchronously instead of reloading.
    /// </summary>
    private void OnSourceFeedStateChanged(object? sender, FeedStateChangedEventArgs e)
    {
        if (_disposed) return;

        // Update combined feed state based on source feeds
        UpdateCombinedFeedState();

        // If all feeds have values, update the combined value
        if (e.NewState.HasFlag(FeedState.HasValue))
        {
            if (_sourceFeeds.All(f => f.HasValue))
            {
                // If the selector throws, the exception is swallowed and the result feed reloads,
                // which runs the selector again through the loader.
                try
                {
                    var values = _sourceFeeds.Select(f => f.Value).ToArray();
                    var result = _selector(values!);
                    _resultFeed.UpdateValue(result);
                }
                catch
                {
                    // If value selection fails, refresh the combined feed
                    SafeRefreshAsync(_resultFeed);
                }
            }
        }
        // If a source feed has an error, trigger retry
        else if (e.NewState.HasFlag(FeedState.HasError))
        {
            // A source error reloads the result feed, whose loader rethrows the stored error of
            // any source that has no value.
            SafeRefreshAsync(_resultFeed);
        }
    }

    /// <summary>
    /// Branches are checked in order, so loading outranks errors and errors outrank values. With
    /// one source loading and all holding values, the state is Refreshing. With nothing loading,
    /// one source erroring, and the result holding a value but no error, the state is HasValue.
    /// </summary>
    private void UpdateCombinedFeedState()
    {
        var hasLoading = _sourceFeeds.Any(f => f.IsLoading);
        var hasAllValues = _sourceFeeds.All(f => f.HasValue);
        var hasAnyError = _sourceFeeds.Any(f => f.HasError);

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
            // Keeps the result's previous value or error flag, so stale data stays visible while
            // sources reload.
            newState = FeedState.Loading;
            // Preserve existing flags
            if (_resultFeed.HasValue)
                newState |= FeedState.HasValue;
            else if (_resultFeed.HasError)
                newState |= FeedState.HasError;
        }
        else if (hasAnyError)
        {
            newState = _resultFeed.HasError ? FeedState.HasError : 
                      _resultFeed.HasValue ? FeedState.HasValue : FeedState.Undefined;
        }
        else if (hasAllValues)
        {
            // With all values present and nothing loading, the state is left unchanged until
            // UpdateValue supplies the value.
            newState = _resultFeed.HasValue ? FeedState.HasValue : _resultFeed.State;
        }
        else
        {
            newState = FeedState.Undefined;
        }

        // UpdateState is called only for an actual change, not for repeated identical states.
        if (_resultFeed.State != newState)
        {
            _resultFeed.UpdateState(newState);
        }
    }

    /// <summary>
    /// Completes with whichever value or error the feed already has or first reports. The handler
    /// is subscribed before the checks, so a change between check and await is not missed.
    /// Cancellation ends the task as canceled, and the handler is removed in finally.
    /// </summary>
    private static async Task<TSource> WaitForValueAsync(Feed<TSource> feed, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<TSource>();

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

            using var registration = ct.Register(() => tcs.TrySetCanceled(ct));
            return await tcs.Task;
        }
        finally
        {
            feed.StateChanged -= OnStateChanged;
        }
    }

    /// <summary>
    /// Fire-and-forget reload for event handlers, which cannot await; only cancellation and
    /// disposal exceptions are caught.
    /// </summary>
    private static async void SafeRefreshAsync(Feed<TResult> feed)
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

    /// <summary>
    /// A second call returns at once. The source feeds themselves are not disposed here; they only
    /// stop notifying this instance.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        foreach (var feed in _sourceFeeds)
        {
            feed.StateChanged -= OnSourceFeedStateChanged;
        }

        _resultFeed.Cancel();
    }
}
