using System.Collections.Concurrent;

namespace ZalleVo.Feeds;

/// <summary>
/// Event arguments carrying a <see cref="ListChange{T}"/> notification.
/// </summary>
public sealed class ListChangedEventArgs<T> : EventArgs
{
    /// <summary>
    /// This caps only how many idle instances are kept. Rent still allocates when the pool is
    /// empty.
    /// </summary>
    private const int MaxPoolSize = 64;

    /// <summary>
    /// Being a static member of a generic type, each closed T gets its own separate pool.
    /// </summary>
    private static readonly ConcurrentBag<ListChangedEventArgs<T>> s_pool = [];

    /// <summary>
    /// This holds null while the instance sits in the pool, so Change returns null then.
    /// </summary>
    private ListChange<T>? _change;

    /// <summary>
    /// Gets the list change that was detected.
    /// </summary>
    public ListChange<T> Change => _change!;

    /// <summary>
    /// Private parameterless constructor used by <see cref="Rent"/>, which assigns the change
    /// through an object initializer.
    /// </summary>
    private ListChangedEventArgs()
    {
    }

    /// <summary>
    /// Initializes a new instance of the ListChangedEventArgs class with the specified change.
    /// </summary>
    /// <param name="change">The list change that was detected.</param>
    public ListChangedEventArgs(ListChange<T> change)
    {
        _change = change;
    }

    /// <summary>
    /// Rents an instance from the pool, or allocates one if the pool is empty.
    /// </summary>
    public static ListChangedEventArgs<T> Rent(ListChange<T> change)
    {
        // A pooled instance is reused and only its change is overwritten.
        if (s_pool.TryTake(out var args))
        {
            args._change = change;
            return args;
        }
        return new ListChangedEventArgs<T> { _change = change };
    }

    /// <summary>
    /// Returns this instance to the pool for reuse by a future <see cref="Rent"/> call.
    /// </summary>
    public void Return()
    {
        // Bound the pool so a transient spike doesn't pin memory forever.
        if (s_pool.Count < MaxPoolSize)
        {
            // Clearing the change stops a pooled instance from keeping the last change alive. When
            // the pool is full, the instance is simply dropped.
            _change = null;
            s_pool.Add(this);
        }
    }
}

/// <summary>
/// Static helper that invokes a <see cref="EventHandler{TEventArgs}"/> using a pooled
/// <see cref="ListChangedEventArgs{T}"/>, then returns that instance to the pool.
/// Safe for synchronous invocation only — handlers must not retain a reference past their own return.
/// </summary>
internal static class ListChangedEventArgsPool
{
    /// <summary>
    /// Invokes <paramref name="handler"/> with a rented args instance and returns it to the pool
    /// after the call completes (including any exception).
    /// </summary>
    public static void Invoke<T>(EventHandler<ListChangedEventArgs<T>>? handler, object? sender, ListChange<T> change)
    {
        // With no subscribers, nothing is rented.
        if (handler is null)
        {
            return;
        }

        var args = ListChangedEventArgs<T>.Rent(change);
        try
        {
            // Once the handler returns, args is cleared and may be handed to another caller.
            handler(sender, args);
        }
        finally
        {
            // This runs even when the handler throws, and the exception still propagates.
            args.Return();
        }
    }
}
