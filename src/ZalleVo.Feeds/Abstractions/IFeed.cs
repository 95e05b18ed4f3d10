namespace ZalleVo.Feeds;

/// <summary>
/// Reactive asynchronous source of a value with loading, error and pause state.
/// </summary>
/// <typeparam name="T">Type of data in the feed</typeparam>
public interface IFeed<T>
{
    /// <summary>
    /// Current state of the feed
    /// </summary>
    FeedState State { get; }

    /// <summary>
    /// True while a load or reload is running
    /// </summary>
    bool IsLoading { get; }

    /// <summary>
    /// True if the last load failed
    /// </summary>
    bool HasError { get; }

    /// <summary>
    /// True if a value is available
    /// </summary>
    bool HasValue { get; }

    /// <summary>
    /// Last loaded value
    /// </summary>
    T? Value { get; }

    /// <summary>
    /// Error of the last failed load
    /// </summary>
    Exception? Error { get; }

    /// <summary>
    /// True while the feed ignores new value updates
    /// </summary>
    bool IsPaused { get; }

    /// <summary>
    /// Raised when the feed state changes
    /// </summary>
    event EventHandler<FeedStateChangedEventArgs> StateChanged;

    /// <summary>
    /// Raised when the paused state changes, with the new paused state
    /// </summary>
    event EventHandler<bool> PausedChanged;

    /// <summary>
    /// Reloads the data
    /// </summary>
    Task RefreshAsync();

    /// <summary>
    /// Pauses the feed, ignoring new value updates
    /// </summary>
    void Pause();

    /// <summary>
    /// Resumes the feed, allowing new value updates
    /// </summary>
    void Resume();

    /// <summary>
    /// Toggles the paused state
    /// </summary>
    /// <returns>The new paused state</returns>
    bool TogglePause();
}
