namespace ZalleVo.Feeds;

/// <summary>
/// Abstract base for immutable list change notifications.
/// </summary>
/// <typeparam name="T">The type of item in the list.</typeparam>
/// <remarks>
/// <para>
/// Apply a ListChange to any IList&lt;T&gt; to synchronize state from one source to another, enabling incremental, immutable, and thread-safe diffing/replication.
/// </para>
/// </remarks>
public abstract record ListChange<T>
{
    /// <summary>
    /// Applies the change to the provided list.
    /// </summary>
    public abstract void ApplyTo(IList<T> list);

    /// <summary>
    /// Creates an add change for an item at a given index.
    /// </summary>
    public static ListChange<T> Add(T item, int index) => new ItemAdded(item, index);

    /// <summary>
    /// Creates a remove change for an item at a given index.
    /// </summary>
    public static ListChange<T> Remove(T item, int index) => new ItemRemoved(item, index);

    /// <summary>
    /// Creates an update change to replace an item at a given index.
    /// </summary>
    public static ListChange<T> Update(T oldItem, T newItem, int index) => new ItemUpdated(oldItem, newItem, index);

    /// <summary>
    /// Creates a move change for an item from one index to another.
    /// </summary>
    public static ListChange<T> Move(T item, int oldIndex, int newIndex) => new ItemMoved(item, oldIndex, newIndex);

    /// <summary>
    /// Creates a reset change to replace the entire list.
    /// </summary>
    public static ListChange<T> Reset(IReadOnlyList<T> newItems) => new ListReset(newItems);

    /// <summary>
    /// Creates a batch change that wraps multiple changes.
    /// </summary>
    public static ListChange<T> Batch(IReadOnlyList<ListChange<T>> changes) => new BatchChange(changes);

    /// <summary>
    /// Represents an item added to a list at a specific index.
    /// </summary>
    /// <param name="Item">The item that was added.</param>
    /// <param name="Index">The index at which the item was added.</param>
    public sealed record ItemAdded(T Item, int Index) : ListChange<T>
    {
        /// <inheritdoc/>
        public override void ApplyTo(IList<T> list) => list.Insert(Index, Item);
    }

    /// <summary>
    /// Represents an item removed from a list at a specific index.
    /// </summary>
    /// <param name="Item">The item that was removed.</param>
    /// <param name="Index">The index from which the item was removed.</param>
    public sealed record ItemRemoved(T Item, int Index) : ListChange<T>
    {
        /// <inheritdoc/>
        public override void ApplyTo(IList<T> list) => list.RemoveAt(Index);
    }

    /// <summary>
    /// Represents an item replaced in-place at a specific index.
    /// </summary>
    /// <param name="OldItem">The previous item.</param>
    /// <param name="NewItem">The new value.</param>
    /// <param name="Index">The index that was updated.</param>
    public sealed record ItemUpdated(T OldItem, T NewItem, int Index) : ListChange<T>
    {
        /// <inheritdoc/>
        public override void ApplyTo(IList<T> list) => list[Index] = NewItem;
    }

    /// <summary>
    /// Represents an item that moved from one index to another.
    /// </summary>
    /// <param name="Item">The moved item.</param>
    /// <param name="OldIndex">The original index.</param>
    /// <param name="NewIndex">The new index.</param>
    public sealed record ItemMoved(T Item, int OldIndex, int NewIndex) : ListChange<T>
    {
        /// <inheritdoc/>
        public override void ApplyTo(IList<T> list)
        {
            // NewIndex counts positions after the removal. For example, moving a from 0 to 2 in
            // [a,b,c] gives [b,c] and then [b,c,a]. The record's Item is inserted, not the element
            // that was removed.
            list.RemoveAt(OldIndex);
            list.Insert(NewIndex, Item);
        }
    }

    /// <summary>
    /// Represents a full list replacement.
    /// </summary>
    /// <param name="NewItems">The items to use as the replacement list.</param>
    public sealed record ListReset(IReadOnlyList<T> NewItems) : ListChange<T>
    {
        /// <inheritdoc/>
        public override void ApplyTo(IList<T> list)
        {
            // The old contents are discarded first, then NewItems is appended in its own order. An
            // empty NewItems leaves the list empty.
            list.Clear();
            foreach (var item in NewItems)
            {
                list.Add(item);
            }
        }
    }

    /// <summary>
    /// Represents a batch of changes that can be applied together.
    /// </summary>
    /// <param name="Changes">The set of changes to apply in order.</param>
    public sealed record BatchChange(IReadOnlyList<ListChange<T>> Changes) : ListChange<T>
    {
        /// <inheritdoc/>
        public override void ApplyTo(IList<T> list)
        {
            // Changes run in sequence, so each index refers to the list as the earlier changes
            // left it. If one change throws, those already applied stay applied and the rest are
            // skipped. An empty batch changes nothing.
            foreach (var change in Changes)
            {
                change.ApplyTo(list);
            }
        }
    }
}
