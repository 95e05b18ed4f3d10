using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZalleVo.Feeds;

/// <summary>
/// State of an asynchronous feed
/// </summary>
[Flags]
public enum FeedState
{
    /// <summary>
    /// No initial value is available and no background load is in progress.
    /// This happens when: create a deferred feed but not load data
    /// </summary>
    Undefined = 0,

    /// <summary>
    /// Data is available and current.
    /// This happens when: after successfully loading data without errors
    /// </summary>
    HasValue = 1 << 1,

    /// <summary>
    /// Background reload is running. If HasValue was already set, the last value stays available as stale data.
    /// This happens when: while reloading data (not on first load!)
    /// </summary>
    Loading = 1 << 0,

    /// <summary>
    /// Initial loading failed, there is no value available yet.
    /// If HasValue is also set, background reload failed and the stale value is still available.
    /// This happens when: after failed loading data probably due to network error
    /// </summary>
    HasError = 1 << 2,

    /// <summary>
    /// Background reload is running while the last value stays available as stale data.
    /// This happens when: while reloading data after a successful load
    /// </summary>
    Refreshing = Loading | HasValue,

    /// <summary>
    /// Background reload is running after a failed load, the error stays available.
    /// This happens when: while reloading data after a failed load
    /// </summary>
    Retrying = Loading | HasError,
}

/// <summary>
/// Reactive asynchronous feed with auto-loading and cancellation support
/// </summary>
/// <typeparam name="T">Type of data in the feed</typeparam>
public sealed class Feed<T> : IFeed<T>, IDisposable
{
    private readonly Func<CancellationToken, Task<T>> _loadFunc;
    private readonly bool _autoLoad;
    private CancellationTokenSource? _currentCts;
    private Action? _cleanupAction;
    private bool _disposed;
    private bool _isPaused;

    /// <summary>
    /// Refresh commands associated with this feed for automatic CanExecute updates
    /// </summary>
    private readonly List<ICommand> _refreshCommands;

    public Feed(
        Func<CancellationToken, Task<T>> loadFunc,
        bool autoLoad
    )
    {
        _loadFunc = loadFunc;
        _autoLoad = autoLoad;
        _refreshCommands = new();
    }

    /// <inheritdoc />
    public FeedState State { get; private set; }

    /// <inheritdoc />
    public bool IsLoading => State.HasFlag(FeedState.Loading);

    /// <inheritdoc />
    public bool HasError => State.HasFlag(FeedState.HasError);

    /// <inheritdoc />
    public bool HasValue => State.HasFlag(FeedState.HasValue);

    /// <inheritdoc />
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (_isPaused == value)
            {
                return;
            }
            _isPaused = value;
            // Raised only when the value actually changes.
            PausedChanged?.Invoke(this, value);
        }
    }

    /// <inheritdoc />
    public T? Value { get; private set; }

    /// <inheritdoc />
    public Exception? Error { get; private set; }

    /// <inheritdoc />
    public event EventHandler<FeedStateChangedEventArgs>? StateChanged;

    /// <inheritdoc />
    public event EventHandler<bool>? PausedChanged;

    private void Initialize()
    {
        // The public constructor does not validate, so the null check happens only when a factory
        // calls Initialize.
        ArgumentNullException.ThrowIfNull(_loadFunc, "loadFunc");

        // Auto-load if requested
        if (_autoLoad)
        {
            // The first load gets no token and no _currentCts, so Cancel cannot stop it; only
            // loads started by RefreshAsync are cancellable.
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Creates feed with automatic load of data
    /// </summary>
    public static Feed<T> Create(Func<CancellationToken, Task<T>> loadFunc)
    {
        var feed = new Feed<T>(loadFunc, autoLoad: true);
        feed.Initialize();
        return feed;
    }

    /// <summary>
    /// Creates feed with automatic load of data and attaches a refresh command for automatic CanExecute updates
    /// </summary>
    public static Feed<T> Create(
        Func<CancellationToken, Task<T>> loadFunc,
        ICommand refreshCommand
    )
    {
        var feed = new Feed<T>(loadFunc, autoLoad: true);

        if (refreshCommand != null)
        {
            // Store the refresh command for automatic CanExecute updates
            feed._refreshCommands.Add(refreshCommand);
        }

        // The command is added before Initialize so that it is notified of the first auto-load
        // state change.
        feed.Initialize();
        return feed;
    }

    /// <summary>
    /// Creates feed without automatic load of data
    /// </summary>
    public static Feed<T> CreateDeferred(Func<CancellationToken, Task<T>> loadFunc)
    {
        var feed = new Feed<T>(loadFunc, autoLoad: false);
        feed.Initialize();
        return feed;
    }

    /// <summary>
    /// Creates feed without automatic load of data and attaches a refresh command for automatic CanExecute updates
    /// </summary>
    public static Feed<T> CreateDeferred(
        Func<CancellationToken, Task<T>> loadFunc,
        ICommand refreshCommand
    )
    {
        var feed = new Feed<T>(loadFunc, autoLoad: false);

        if (refreshCommand != null)
        {
            // Store the refresh command for automatic CanExecute updates
            feed._refreshCommands.Add(refreshCommand);
        }

        feed.Initialize();
        return feed;
    }

    /// <summary>
    /// Creates a feed from a constant value
    /// </summary>
    public static Feed<T> FromValue(T value)
    {
        // The object initializer sets State directly, so no StateChanged is raised. A later
        // refresh reloads the same value.
        return new Feed<T>(_ => Task.FromResult(value), autoLoad: false)
        {
            State = FeedState.HasValue,
            Value = value,
        };
    }

    /// <summary>
    /// Creates a feed from an error state
    /// </summary>
    public static Feed<T> FromError(Exception error)
    {
        return new Feed<T>(_ => Task.FromException<T>(error), autoLoad: false)
        {
            State = FeedState.HasError,
            Error = error,
        };
    }

    /// <summary>
    /// Creates a time-ordered feed from async streaming data
    /// Waits for first value to initialize the feed, then continues processing stream in background
    /// </summary>
    /// <param name="asyncEnumerable">Async data source</param>
    /// <param name="cancellationToken">Cancellation token from parent scope (e.g., commands, pages)</param>
    public static Feed<T> FromAsyncEnumerable(
        IAsyncEnumerable<T> asyncEnumerable,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(asyncEnumerable);

        Feed<T>? feedRef = null;
        // The load function awaits the feed itself, so RefreshAsync does not restart the stream.
        // It resolves from the value or error the feed already holds, or waits for the first one.
        var feed = new Feed<T>(_ => feedRef!.WaitForValueAsync(), autoLoad: false)
        {
            State = FeedState.Loading,
        };

        // Assigned before Task.Run so the background loop never sees a null reference.
        feedRef = feed;

        _ = Task.Run(
                async () =>
                {
                    bool isFirst = true;
                    try
                    {
                        await foreach (
                            T item in asyncEnumerable.WithCancellation(cancellationToken)
                        )
                        {
                            // Check if feed is disposed
                            if (feedRef._disposed)
                                break;

                            if (isFirst)
                            {
                                // First value initializes the feed
                                feedRef.SetState(FeedState.HasValue, null, item);
                                isFirst = false;
                            }
                            else
                            {
                                // Subsequent values update existing feed
                                feedRef.UpdateValue(item);
                            }
                        }

                        // An empty stream becomes an error state instead of leaving the feed in
                        // Loading forever.
                        if (isFirst)
                            throw new InvalidOperationException(
                                "Async enumerable completed without producing any values"
                            );
                    }
                    catch (OperationCanceledException) when (!isFirst)
                    {
                        // Cancellation after the first value is expected - don't set error states
                    }
                    catch (Exception ex)
                    {
                        // Only set error if feed wasn't disposed
                        if (feedRef != null && !feedRef._disposed)
                        {
                            // Passing default drops any earlier streamed value; the state becomes
                            // plain HasError.
                            feedRef.SetState(FeedState.HasError, ex, default!);
                        }
                    }
                }
            );

        return feed;
    }

    /// <summary>
    /// Creates a feed that streams data and powers RefreshAsync for complete data replacement
    /// </summary>
    /// <param name="asyncEnumerableFactory">Factory function that creates the async enumerable for streaming, given a cancellation token. This is also used by RefreshAsync for reconnection.</param>
    /// <returns>Feed that handles streaming lifecycle and allows reconnection via RefreshAsync</returns>
    public static Feed<T> FromAsyncEnumerable(
        Func<CancellationToken, IAsyncEnumerable<T>> asyncEnumerableFactory
    )
    {
        ArgumentNullException.ThrowIfNull(asyncEnumerableFactory);

        // This first source exists only so the first load has something to cancel and dispose.
        CancellationTokenSource? streamingCts = new();
        Feed<T>? feedInstance = null;

        var feed = new Feed<T>(
            async ct =>
            {
                // Cancel previous streaming setup if it exists
                if (!streamingCts!.IsCancellationRequested)
                    streamingCts.Cancel();
                streamingCts.Dispose();
                // The source is linked to the load token, so both a newer load and Dispose stop
                // the previous stream.
                streamingCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

                // The factory receives the linked token, while the enumerator below is given the
                // load token.
                IAsyncEnumerable<T> asyncEnumerable = asyncEnumerableFactory(streamingCts.Token);

                // Start streaming in background for new data
                T firstValue = default!;
                bool hasValue = false;

                var enumerator = asyncEnumerable.GetAsyncEnumerator(ct);
                try
                {
                    if (await enumerator.MoveNextAsync())
                    {
                        firstValue = enumerator.Current;
                        hasValue = true;

                        // From here the background task owns the enumerator and disposes it in its
                        // finally block. The first value was already read, so MoveNextAsync is
                        // never called concurrently.
                        _ = Task.Run(
                            async () =>
                            {
                                try
                                {
                                    while (await enumerator.MoveNextAsync())
                                    {
                                        // Check if feed has been disposed
                                        if (feedInstance == null || feedInstance._disposed)
                                        {
                                            break;
                                        }
                                        feedInstance.UpdateValue(enumerator.Current);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    // Expected when RefreshAsync cancels reconnection - don't show error
                                }
                                catch (ObjectDisposedException)
                                {
                                    // Expected when feed is disposed - don't show error
                                }
                                catch (Exception ex)
                                {
                                    // Only set error if feed wasn't disposed
                                    if (feedInstance != null && !feedInstance._disposed)
                                    {
                                        // A stream failure replaces the value with default and
                                        // reports plain HasError.
                                        feedInstance.SetState(
                                            FeedState.HasError,
                                            ex,
                                            default!
                                        );
                                    }
                                }
                                finally
                                {
                                    await enumerator.DisposeAsync();
                                }
                            },
                            streamingCts.Token
                        );
                    }
                }
                catch
                {
                    // Before the hand-off, this block disposes the enumerator when the first read
                    // fails.
                    await enumerator.DisposeAsync();
                    throw;
                }

                // An empty stream fails the load, and LoadAsync turns that into HasError.
                if (!hasValue)
                    throw new InvalidOperationException(
                        "Async enumerable completed without producing any values"
                    );

                return firstValue;
            },
            autoLoad: true
        );

        feedInstance = feed;

        // Set up cleanup for resources
        feed.AttachCleanupAction(() =>
        {
            // Dispose stops the current stream through its linked token.
            streamingCts?.Cancel();
            streamingCts?.Dispose();
        });

        feed.Initialize();
        return feed;
    }

    /// <summary>
    /// Reloads data - cancels previous load and starts new one
    /// </summary>
    public async Task RefreshAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Cancelling the previous source makes its LoadAsync see cancellation and leave the state
        // to this load.
        _currentCts?.Cancel();
        _currentCts?.Dispose();
        _currentCts = new CancellationTokenSource();
        await LoadAsync(_currentCts.Token);
    }

    private async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The loading state keeps the previous data flag so stale data stays visible. HasValue
        // wins when both are set, so after a failed reload (6) the next reload reports Refreshing
        // (3), while Error is still passed on.
        var loadingState = FeedState.Loading;
        if (this.HasValue)
            loadingState |= FeedState.HasValue;
        else if (this.HasError)
            loadingState |= FeedState.HasError;

        SetState(loadingState, Error, Value);

        try
        {
            T result = await _loadFunc(cancellationToken);
            // A load cancelled after its result arrived must not overwrite the state that a newer
            // load owns.
            if (!cancellationToken.IsCancellationRequested)
            {
                SetState(FeedState.HasValue, null, result);
            }
        }
        catch (OperationCanceledException)
        {
            // A newer load has started and owns the state
            if (!_disposed && cancellationToken != (_currentCts?.Token ?? default))
                return;

            // Reset Loading flag and preserve existing flags
            loadingState = this.State & ~FeedState.Loading;
            // If no HasValue or HasError flag, set it from current state
            if (loadingState == FeedState.Undefined)
            {
                loadingState = HasValue ? FeedState.HasValue : HasError ? FeedState.HasError : FeedState.Undefined;
            }
            SetState(loadingState, Error, Value);
        }
        catch (Exception ex)
        {
            // Errors from a cancelled load are dropped for the same reason.
            if (!cancellationToken.IsCancellationRequested)
            {
                // A failed reload keeps the stale value and adds the error: HasValue | HasError is
                // 6. Without a prior value the state is plain HasError (4).
                SetState(HasValue ? FeedState.HasValue | FeedState.HasError : FeedState.HasError, ex, Value!);
            }
        }
    }

    /// <summary>
    /// Transforms data in a lazy manner
    /// </summary>
    /// <param name="selector">Data transformation function</param>
    public Feed<TResult> Select<TResult>(Func<T, TResult> selector)
    {
        // The derived feed awaits the source once per load. Later source updates reach it only
        // when it is refreshed.
        return Feed<TResult>.Create(async ct =>
        {
            T value = await this;
            return selector(value);
        });
    }

    /// <summary>
    /// Sets the feed state and fires associated events
    /// </summary>
    private void SetState(FeedState newState, Exception? error, T value)
    {
        // Properties are assigned before the event is raised, because handlers such as the one in
        // WaitForValueAsync read Value and Error from the feed.
        FeedState oldState = State;
        State = newState;
        Error = error;
        Value = value;

        StateChanged?.Invoke(this, new FeedStateChangedEventArgs(oldState, newState));

        // Notify all associated refresh commands that state changed
        NotifyRefreshCommands();
    }

    /// <summary>
    /// Notifies refresh commands to re-evaluate CanExecute
    /// </summary>
    private void NotifyRefreshCommands()
    {
        foreach (var command in _refreshCommands)
        {
            // Use reflection to call NotifyCanExecuteChanged without compile-time dependency
            var method = command.GetType().GetMethod("NotifyCanExecuteChanged");
            method?.Invoke(command, null);
        }
    }

    /// <summary>
    /// Cancels current load
    /// </summary>
    public void Cancel()
    {
        _currentCts?.Cancel();
    }

    /// <summary>
    /// Updates the feed value directly (useful for streaming synchronization)
    /// Ignores the update if the feed is paused
    /// </summary>
    public void UpdateValue(T value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Updates arriving while paused are discarded, not queued; Resume does not replay them.
        if (_isPaused)
            return;

        // A pushed value clears any error.
        SetState(FeedState.HasValue, null, value);
    }

    internal void UpdateState(FeedState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the flags change; Error and Value are kept.
        SetState(state, Error, Value);
    }

    /// <summary>
    /// Pauses the feed, ignoring new value updates
    /// </summary>
    public void Pause()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IsPaused = true;
    }

    /// <summary>
    /// Resumes the feed, allowing new value updates
    /// </summary>
    public void Resume()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IsPaused = false;
    }

    /// <summary>
    /// Toggles the paused state, ignoring new value updates when paused
    /// </summary>
    /// <returns>The new paused state</returns>
    public bool TogglePause()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IsPaused = !IsPaused;
        return IsPaused;
    }

    /// <summary>
    /// Attaches cleanup action to be executed on disposal (internal use)
    /// </summary>
    internal void AttachCleanupAction(Action cleanup)
    {
        // Only one cleanup action is kept; a second call replaces the first.
        _cleanupAction = cleanup;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before cancelling so the streaming loops and the cancellation handler in LoadAsync
        // see the disposed flag.
        _disposed = true;

        // Cancel any ongoing operations
        Cancel();

        // Execute cleanup action if present
        _cleanupAction?.Invoke();

        // Dispose cancellation token source
        _currentCts?.Dispose();
    }

    /// <summary>
    /// Allows awaiting the feed to get its current value (waits for load to complete)
    /// </summary>
    public TaskAwaiter<T> GetAwaiter()
    {
        return WaitForValueAsync().GetAwaiter();
    }

    /// <summary>
    /// Waits for the feed to have a value or throws if it has an error
    /// </summary>
    private async Task<T> WaitForValueAsync()
    {
        // Without RunContinuationsAsynchronously, the awaiting code may continue inline inside the
        // StateChanged raise.
        var tcs = new TaskCompletionSource<T>();

        // Set up listener for state changes before the state is checked, so no change is missed
        EventHandler<FeedStateChangedEventArgs> handler = (sender, e) =>
        {
            // HasValue is checked first, so a Refreshing state raised at the start of a reload
            // resolves waiters with the stale value.
            if (e.NewState.HasFlag(FeedState.HasValue))
            {
                tcs.TrySetResult(Value!);
            }
            else if (e.NewState.HasFlag(FeedState.HasError) && Error != null)
            {
                tcs.TrySetException(Error);
            }
        };

        // The handler is subscribed before the checks below, so a state change between the check
        // and the await is not lost.
        StateChanged += handler;

        try
        {
            // If already has value, return immediately
            if (HasValue)
                return Value!;

            // Rethrowing the stored exception object replaces its original stack trace.
            if (HasError && Error != null)
                throw Error;

            // Wait for the value or error
            return await tcs.Task;
        }
        finally
        {
            // Unsubscribe on every path so waiters don't pile up handlers on StateChanged.
            StateChanged -= handler;
        }
    }
}

/// <summary>
/// Event arguments for feed state change events
/// </summary>
public sealed class FeedStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Creates new event arguments for state change
    /// </summary>
    public FeedStateChangedEventArgs(FeedState oldState, FeedState newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    /// <summary>
    /// Previous feed state
    /// </summary>
    public FeedState OldState { get; }

    /// <summary>
    /// New feed state
    /// </summary>
    public FeedState NewState { get; }
}
