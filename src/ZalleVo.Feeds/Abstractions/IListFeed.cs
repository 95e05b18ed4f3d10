namespace ZalleVo.Feeds;

/// <summary>
/// Reactive list whose edits are published as <see cref="ListChange{T}"/> notifications.
/// </summary>
/// <typeparam name="T">Type of items in the list</typeparam>
public interface IListFeed<T>
{
    /// <summary>
    /// Current items of the list
    /// </summary>
    IReadOnlyList<T> Value { get; }

    /// <summary>
    /// Raised after every edit, with the list holding the new items
    /// </summary>
    event EventHandler<FeedStateChangedEventArgs> StateChanged;

    /// <summary>
    /// Raised after every edit with the change that was made
    /// </summary>
    event EventHandler<ListChangedEventArgs<T>> ItemsChanged;
}

/// <summary>
/// Edits a list feed inside a batch; the edits are published together as one batch change.
/// </summary>
/// <typeparam name="T">Type of items in the list</typeparam>
public interface IListFeedEditor<T>
{
    /// <summary>
    /// Inserts an item at the given index
    /// </summary>
    void Insert(int index, T item);

    /// <summary>
    /// Removes the item at the given index
    /// </summary>
    void RemoveAt(int index);

    /// <summary>
    /// Replaces the item at the given index
    /// </summary>
    void Update(int index, T item);

    /// <summary>
    /// Moves the item at one index to another
    /// </summary>
    void Move(int oldIndex, int newIndex);

    /// <summary>
    /// Removes all items
    /// </summary>
    void Clear();
}
