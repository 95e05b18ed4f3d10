using System.Collections.Immutable;

namespace ZalleVo.Feeds;

/// <summary>
/// Editable reactive list that publishes every edit as a <see cref="ListChange{T}"/>
/// </summary>
/// <typeparam name="T">Type of items in the list</typeparam>
public sealed class ListFeed<T> : IListFeed<T>
{
    private ImmutableList<T> _items;

    private ListFeed(IEnumerable<T> items)
    {
        _items = ImmutableList.CreateRange(items);
    }

    /// <summary>
    /// Creates a list feed holding the given items
    /// </summary>
    public static ListFeed<T> FromItems(IEnumerable<T> items) => new(items);

    /// <summary>
    /// Creates a list feed with no items
    /// </summary>
    public static ListFeed<T> Empty() => new([]);

    /// <inheritdoc />
    public IReadOnlyList<T> Value => _items;

    /// <inheritdoc />
    public event EventHandler<FeedStateChangedEventArgs>? StateChanged;

    /// <inheritdoc />
    public event EventHandler<ListChangedEventArgs<T>>? ItemsChanged;

    /// <summary>
    /// Inserts an item at the given index
    /// </summary>
    public void Insert(int index, T item) => Edit(editor => editor.Insert(index, item));

    /// <summary>
    /// Removes the item at the given index
    /// </summary>
    public void RemoveAt(int index) => Edit(editor => editor.RemoveAt(index));

    /// <summary>
    /// Replaces the item at the given index
    /// </summary>
    public void Update(int index, T item) => Edit(editor => editor.Update(index, item));

    /// <summary>
    /// Moves the item at one index to another
    /// </summary>
    public void Move(int oldIndex, int newIndex) => Edit(editor => editor.Move(oldIndex, newIndex));

    /// <summary>
    /// Replaces all items
    /// </summary>
    public void Reset(IEnumerable<T> items) => Edit(editor => editor.Reset(items));

    /// <summary>
    /// Makes several edits and publishes them as one batch change
    /// </summary>
    public void BatchUpdate(Action<IListFeedEditor<T>> update) => Edit(update, batch: true);

    private void Edit(Action<Editor> edit, bool batch = false)
    {
        var editor = new Editor(_items.ToBuilder());
        edit(editor);
        _items = editor.Items.ToImmutable();

        var change = batch ? ListChange<T>.Batch(editor.Changes) : editor.Changes[0];
        ListChangedEventArgsPool.Invoke(ItemsChanged, this, change);
        StateChanged?.Invoke(this, new FeedStateChangedEventArgs(FeedState.HasValue, FeedState.HasValue));
    }

    /// <summary>
    /// Makes each edit as a list change applied to the items, and records it
    /// </summary>
    private sealed class Editor : IListFeedEditor<T>
    {
        public Editor(ImmutableList<T>.Builder items)
        {
            Items = items;
        }

        public ImmutableList<T>.Builder Items { get; }

        public List<ListChange<T>> Changes { get; } = [];

        public void Insert(int index, T item) => Apply(ListChange<T>.Add(item, index));

        public void RemoveAt(int index) => Apply(ListChange<T>.Remove(Items[index], index));

        public void Update(int index, T item) => Apply(ListChange<T>.Update(Items[index], item, index));

        public void Move(int oldIndex, int newIndex) => Apply(ListChange<T>.Move(Items[oldIndex], oldIndex, newIndex));

        public void Clear() => Reset([]);

        public void Reset(IEnumerable<T> items) => Apply(ListChange<T>.Reset(items.ToList()));

        private void Apply(ListChange<T> change)
        {
            change.ApplyTo(Items);
            Changes.Add(change);
        }
    }
}
