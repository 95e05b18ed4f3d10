/*
 * Builds derived list feeds (mapped, filtered, ordered, sliced, de-duplicated) and single-value
 * feeds from a source list feed. Each operator first computes its result from the current
 * `source.Value`. It then subscribes to the source's `ItemsChanged` or `StateChanged` event so the
 * result keeps following the source. Mapping, filtering and ordering translate individual item
 * changes into edits on the result, keeping side state in step: an index map for filtering, a
 * parallel key list for ordering. Other operators, and the harder change kinds, rebuild the whole
 * result and publish it with `Reset`.
 */
using System;
using System.Collections.Generic;

namespace ZalleVo.Feeds;

public static class ListFeedExtensions
{
    /// <summary>
    /// Maps each item once up front. Afterwards every source change is translated one-for-one by
    /// ApplyMappedChange, so result positions always line up with source positions and the selector
    /// runs only on the items a change touches.
    /// </summary>
    public static ListFeed<TResult> Select<TSource, TResult>(
        this IListFeed<TSource> source,
        Func<TSource, TResult> selector)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selector);

        var sourceList = source.Value;
        var mappedItems = new List<TResult>(sourceList.Count);
        for (int i = 0; i < sourceList.Count; i++)
        {
            mappedItems.Add(selector(sourceList[i]));
        }

        // The result must exist before the handler is attached, because the lambda captures it and
        // edits it on every later change.
        var result = ListFeed<TResult>.FromItems(mappedItems);

        source.ItemsChanged += (_, e) => ApplyMappedChange(result, e.Change, selector);

        return result;
    }

    /// <summary>
    /// Index-aware map: the selector's output can depend on position, so any change that shifts
    /// positions invalidates items other than the changed one.
    /// </summary>
    public static ListFeed<TResult> Select<TSource, TResult>(
        this IListFeed<TSource> source,
        Func<TSource, int, TResult> selector)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selector);

        var sourceList = source.Value;
        var mappedItems = new List<TResult>(sourceList.Count);
        for (int i = 0; i < sourceList.Count; i++)
        {
            mappedItems.Add(selector(sourceList[i], i));
        }

        var result = ListFeed<TResult>.FromItems(mappedItems);

        source.ItemsChanged += (_, e) =>
        {
            // Adds, removes, moves, resets and batches can all shift indices. The whole list is
            // re-run through the selector and published with a single Reset, e.g. a removal at
            // index 0 of five items re-maps the four survivors with indices 0..3.
            if (e.Change is ListChange<TSource>.ListReset
                || e.Change is ListChange<TSource>.ItemAdded
                || e.Change is ListChange<TSource>.ItemRemoved
                || e.Change is ListChange<TSource>.ItemMoved
                || e.Change is ListChange<TSource>.BatchChange)
            {
                // For indexed selectors, recompute everything on index changes
                var sourceItems = source.Value;
                var remapped = new List<TResult>(sourceItems.Count);
                for (int i = 0; i < sourceItems.Count; i++)
                {
                    remapped.Add(selector(sourceItems[i], i));
                }
                result.Reset(remapped);
            }
            else if (e.Change is ListChange<TSource>.ItemUpdated u)
            {
                // An in-place update keeps every other index the same, so only the updated slot is
                // re-mapped, using its own index.
                result.Update(u.Index, selector(u.NewItem, u.Index));
            }
        };

        return result;
    }

    /// <summary>
    /// Filters while tracking which source positions survived. indexMap lists the source indices of
    /// the result items in ascending order, so `indexMap[k]` is the source position of result item
    /// k. indexSet holds the same numbers for quick membership checks. Both are captured by the
    /// change handler and must always hold exactly the same values.
    /// </summary>
    public static ListFeed<T> Where<T>(
        this IListFeed<T> source,
        Func<T, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(predicate);

        // Maintain a stable index map: target index -> source index
        var indexMap = new List<int>();
        var indexSet = new HashSet<int>();
        // Built empty and filled by Reset after the scan, so the initial contents arrive through
        // the same path later rebuilds use.
        var result = ListFeed<T>.Empty();

        var sourceList = source.Value;
        var filteredItems = new List<T>();
        for (int i = 0; i < sourceList.Count; i++)
        {
            if (predicate(sourceList[i]))
            {
                indexMap.Add(i);
                indexSet.Add(i);
                filteredItems.Add(sourceList[i]);
            }
        }
        result.Reset(filteredItems);

        source.ItemsChanged += (_, e) =>
        {
            // All bookkeeping is delegated so indexMap, indexSet and the result are updated
            // together on each change.
            ApplyFilteredChangeOptimized(result, source, predicate, indexMap, indexSet, e.Change);
        };

        return result;
    }

    /// <summary>
    /// Ascending order by the default comparer for the key type.
    /// </summary>
    public static ListFeed<T> OrderBy<T, TKey>(this IListFeed<T> source, Func<T, TKey> keySelector)
    {
        return OrderByOptimized(source, keySelector, Comparer<TKey>.Default, descending: false);
    }

    /// <summary>
    /// Same as OrderBy, but with the comparison reversed throughout, including for later
    /// insertions.
    /// </summary>
    public static ListFeed<T> OrderByDescending<T, TKey>(this IListFeed<T> source, Func<T, TKey> keySelector)
    {
        return OrderByOptimized(source, keySelector, Comparer<TKey>.Default, descending: true);
    }

    /// <summary>
    /// Sorts (item, key) pairs once so each key is computed only once. cachedKeys then mirrors the
    /// result position by position, and later insertions binary-search it instead of calling
    /// keySelector on existing items.
    /// </summary>
    private static ListFeed<T> OrderByOptimized<T, TKey>(
        IListFeed<T> source,
        Func<T, TKey> keySelector,
        IComparer<TKey> comparer,
        bool descending)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(keySelector);

        var sourceList = source.Value;
        var orderedList = new List<(T Item, TKey Key)>(sourceList.Count);
        for (int i = 0; i < sourceList.Count; i++)
        {
            var item = sourceList[i];
            orderedList.Add((item, keySelector(item)));
        }

        if (descending)
        {
            // Swapping the arguments reverses the order. List.Sort is not stable, so items with
            // equal keys are not guaranteed to keep their source order.
            orderedList.Sort((a, b) => comparer.Compare(b.Key, a.Key));
        }
        else
        {
            orderedList.Sort((a, b) => comparer.Compare(a.Key, b.Key));
        }

        var items = new List<T>(orderedList.Count);
        var cachedKeys = new List<TKey>(orderedList.Count);
        for (int i = 0; i < orderedList.Count; i++)
        {
            items.Add(orderedList[i].Item);
            cachedKeys.Add(orderedList[i].Key);
        }

        var result = ListFeed<T>.FromItems(items);

        // cachedKeys is captured here and mutated by every later change, so it must stay the same
        // length as the result and in the same order.
        source.ItemsChanged += (_, e) =>
        {
            ApplyOrderedChangeOptimized(result, source, keySelector, comparer, descending, cachedKeys, e.Change);
        };

        return result;
    }

    /// <summary>
    /// Returns the first count items. Any source change rebuilds the prefix from scratch, because
    /// an edit anywhere before position count shifts which items fall inside it.
    /// </summary>
    public static ListFeed<T> Take<T>(this IListFeed<T> source, int count)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        var sourceList = source.Value;
        // Clamped so a count larger than the source just yields the whole source. A count of 0
        // yields an empty feed that stays empty.
        int actualCount = Math.Min(count, sourceList.Count);
        var items = new List<T>(actualCount);
        for (int i = 0; i < actualCount; i++)
        {
            items.Add(sourceList[i]);
        }
        var result = ListFeed<T>.FromItems(items);

        source.ItemsChanged += (_, e) =>
        {
            var currentSourceList = source.Value;
            int currentCount = Math.Min(count, currentSourceList.Count);
            var currentItems = new List<T>(currentCount);
            for (int i = 0; i < currentCount; i++)
            {
                currentItems.Add(currentSourceList[i]);
            }
            result.Reset(currentItems);
        };

        return result;
    }

    /// <summary>
    /// Drops the first count items. As with Take, every change re-slices the current source, since
    /// an edit near the front shifts items across the boundary.
    /// </summary>
    public static ListFeed<T> Skip<T>(this IListFeed<T> source, int count)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        var sourceList = source.Value;
        // Clamping makes a count past the end produce an empty list rather than a negative range.
        // For 3 items and count 5, toSkip is 3 and the loop adds nothing.
        int toSkip = Math.Min(count, sourceList.Count);
        var items = new List<T>(Math.Max(0, sourceList.Count - toSkip));
        for (int i = toSkip; i < sourceList.Count; i++)
        {
            items.Add(sourceList[i]);
        }
        var result = ListFeed<T>.FromItems(items);

        source.ItemsChanged += (_, e) =>
        {
            var currentSourceList = source.Value;
            int currentToSkip = Math.Min(count, currentSourceList.Count);
            var currentItems = new List<T>(Math.Max(0, currentSourceList.Count - currentToSkip));
            for (int i = currentToSkip; i < currentSourceList.Count; i++)
            {
                currentItems.Add(currentSourceList[i]);
            }
            result.Reset(currentItems);
        };

        return result;
    }

    /// <summary>
    /// Uses the type's default equality, so duplicates are judged by Equals and GetHashCode.
    /// </summary>
    public static ListFeed<T> Distinct<T>(this IListFeed<T> source)
    {
        return Distinct(source, EqualityComparer<T>.Default);
    }

    public static ListFeed<T> Distinct<T>(this IListFeed<T> source, IEqualityComparer<T> comparer)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(comparer);

        // seen is shared between the initial pass and every later rebuild. It has to be cleared
        // before each rebuild, or all items would already count as seen.
        var seen = new HashSet<T>(comparer);
        var sourceList = source.Value;
        var distinctItems = new List<T>();
        for (int i = 0; i < sourceList.Count; i++)
        {
            // Add returns false for a value already present, so only the first occurrence is kept
            // and later duplicates are dropped in place. For [a, b, a, c] the result is [a, b, c].
            if (seen.Add(sourceList[i]))
            {
                distinctItems.Add(sourceList[i]);
            }
        }
        var result = ListFeed<T>.FromItems(distinctItems);

        source.ItemsChanged += (_, e) =>
        {
            // Rebuild distinct list on any change to the source
            seen.Clear();
            var currentSourceList = source.Value;
            var currentDistinct = new List<T>();
            for (int i = 0; i < currentSourceList.Count; i++)
            {
                if (seen.Add(currentSourceList[i]))
                {
                    currentDistinct.Add(currentSourceList[i]);
                }
            }
            result.Reset(currentDistinct);
        };

        return result;
    }

    /// <summary>
    /// Produces one value computed from the whole list. It recomputes only on StateChanged, so item
    /// edits that raise ItemsChanged without a state change do not refresh the value.
    /// </summary>
    public static Feed<TResult> Aggregate<TSource, TResult>(this IListFeed<TSource> source, Func<IReadOnlyList<TSource>, TResult> aggregator)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(aggregator);

        TResult initialValue = aggregator(source.Value);
        var result = Feed<TResult>.FromValue(initialValue);

        // Recompute on every relevant source change using StateChanged only
        source.StateChanged += (_, e) =>
        {
            // Recomputes only when the new state carries the HasValue flag. Other state
            // transitions keep the last computed value.
            if (e.NewState.HasFlag(FeedState.HasValue))
            {
                TResult newValue = aggregator(source.Value);
                result.UpdateValue(newValue);
            }
        };

        return result;
    }

    /// <summary>
    /// Like Aggregate, but also listens to ItemsChanged. Item edits refresh the value even when the
    /// feed's state does not change.
    /// </summary>
    public static Feed<TResult> AggregateWithItemChanges<TSource, TResult>(this IListFeed<TSource> source, Func<IReadOnlyList<TSource>, TResult> aggregator)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(aggregator);

        TResult initialValue = aggregator(source.Value);
        var result = Feed<TResult>.FromValue(initialValue);

        // Recompute on state changes and item changes
        source.StateChanged += (_, e) =>
        {
            if (e.NewState.HasFlag(FeedState.HasValue))
            {
                TResult newValue = aggregator(source.Value);
                result.UpdateValue(newValue);
            }
        };
        source.ItemsChanged += (_, _) =>
        {
            // Runs for every item change of any kind, without checking the state flags, and always
            // re-aggregates the full list.
            TResult newValue = aggregator(source.Value);
            result.UpdateValue(newValue);
        };

        return result;
    }

    /// <summary>
    /// Exposes the list as a single value. The value is refreshed only on state changes that report
    /// HasValue, in the same way as Aggregate.
    /// </summary>
    public static Feed<IReadOnlyList<T>> AsFeed<T>(this IListFeed<T> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Get the initial snapshot of items
        var result = Feed<IReadOnlyList<T>>.FromValue(source.Value);

        source.StateChanged += (_, e) =>
        {
            if (e.NewState.HasFlag(FeedState.HasValue))
            {
                result.UpdateValue(source.Value);
            }
        };

        return result;
    }

    // Optimized change application methods

    private static void ApplyMappedChange<TSource, TResult>(ListFeed<TResult> target, ListChange<TSource> change, Func<TSource, TResult> selector)
    {
        // Translates a source change into the same edit at the same index on the mapped list. This
        // works because Select keeps the two lists the same length and order.
        switch (change)
        {
            case ListChange<TSource>.ItemAdded added:
                target.Insert(added.Index, selector(added.Item));
                break;

            case ListChange<TSource>.ItemRemoved removed:
                target.RemoveAt(removed.Index);
                break;

            case ListChange<TSource>.ItemUpdated updated:
                target.Update(updated.Index, selector(updated.NewItem));
                break;

            case ListChange<TSource>.ItemMoved moved:
                target.Move(moved.OldIndex, moved.NewIndex);
                break;

            // A reset re-maps every new item and replaces the target contents in one step.
            case ListChange<TSource>.ListReset reset:
                var newItems = new List<TResult>(reset.NewItems.Count);
                for (int i = 0; i < reset.NewItems.Count; i++)
                {
                    newItems.Add(selector(reset.NewItems[i]));
                }

                target.Reset(newItems);
                break;

            case ListChange<TSource>.BatchChange batch:
                // Inner changes go through one editor so the target can apply them as a single
                // batch instead of as separate notifications.
                target.BatchUpdate(editor =>
                {
                    foreach (var innerChange in batch.Changes)
                    {
                        ApplyChangeToEditorMapped(editor, innerChange, selector);
                    }
                });
                break;
        }
    }

    /// <summary>
    /// Editor counterpart of ApplyMappedChange, used inside a batch. A reset becomes Clear followed
    /// by inserts at 0..n-1, so each mapped item ends up at its source index.
    /// </summary>
    private static void ApplyChangeToEditorMapped<TSource, TResult>(
        IListFeedEditor<TResult> editor,
        ListChange<TSource> change,
        Func<TSource, TResult> selector)
    {
        switch (change)
        {
            case ListChange<TSource>.ItemAdded added:
                editor.Insert(added.Index, selector(added.Item));
                break;

            case ListChange<TSource>.ItemRemoved removed:
                editor.RemoveAt(removed.Index);
                break;

            case ListChange<TSource>.ItemUpdated updated:
                editor.Update(updated.Index, selector(updated.NewItem));
                break;

            case ListChange<TSource>.ItemMoved moved:
                editor.Move(moved.OldIndex, moved.NewIndex);
                break;

            case ListChange<TSource>.ListReset reset:
                editor.Clear();
                for (int i = 0; i < reset.NewItems.Count; i++)
                {
                    editor.Insert(i, selector(reset.NewItems[i]));
                }
                break;
        }
    }

    /// <summary>
    /// Keeps indexMap sorted and holding source positions that are correct after the change. Single
    /// adds, removes and updates are handled incrementally. Moves, resets and batches fall back to
    /// a full rescan.
    /// </summary>
    private static void ApplyFilteredChangeOptimized<T>(
        ListFeed<T> result,
        IListFeed<T> source,
        Func<T, bool> predicate,
        List<int> indexMap,
        HashSet<int> indexSet,
        ListChange<T> change)
    {
        switch (change)
        {
            case ListChange<T>.ItemAdded added:
                // Shift indices >= added.Index by 1
                for (int i = indexMap.Count - 1; i >= 0; i--)
                {
                    if (indexMap[i] >= added.Index)
                    {
                        int oldValue = indexMap[i];
                        indexSet.Remove(oldValue);
                        indexMap[i] = oldValue + 1;
                        indexSet.Add(oldValue + 1);
                    }
                }

                // Shifting first frees the slot, since every entry that was >= added.Index has
                // moved up. For indexMap [1, 3, 4] and an add at 3, the shift gives [1, 4, 5]. The
                // insert point for 3 is 1, so the map becomes [1, 3, 4, 5] and the item goes to
                // result position 1.
                if (predicate(added.Item))
                {
                    // Insert at the correct sorted position
                    int insertPos = BinarySearchInsertPoint(indexMap, added.Index);
                    indexMap.Insert(insertPos, added.Index);
                    indexSet.Add(added.Index);
                    result.Insert(insertPos, added.Item);
                }

                break;

            case ListChange<T>.ItemRemoved removed:
                // Check if the item was in our set before this removal
                bool wasPresent = indexSet.Contains(removed.Index);

                // The lookup is done before the shift, while indexMap still uses pre-removal
                // positions. The filtered position found is also the position to remove from the
                // result.
                if (wasPresent)
                {
                    int removePos = BinarySearchExact(indexMap, removed.Index);
                    if (removePos >= 0)
                    {
                        indexMap.RemoveAt(removePos);
                        indexSet.Remove(removed.Index);
                        result.RemoveAt(removePos);
                    }
                }

                // Shift indices > removed.Index by -1 (regardless of whether item was in the filter)
                for (int i = 0; i < indexMap.Count; i++)
                {
                    // Runs forwards for the mirror-image reason of the add case: decrementing the
                    // smallest affected entries first means re-adding oldValue - 1 never collides
                    // with an entry not yet shifted. For [4, 5] after removing 3, this gives [3,
                    // 4].
                    if (indexMap[i] > removed.Index)
                    {
                        int oldValue = indexMap[i];
                        indexSet.Remove(oldValue);
                        indexMap[i] = oldValue - 1;
                        indexSet.Add(oldValue - 1);
                    }
                }

                break;

            case ListChange<T>.ItemUpdated updated:
                // Updates never shift positions. Membership before and after the update decides
                // between an in-place update, a removal, an insertion, or nothing when the item
                // neither matched nor matches.
                bool wasPresentInFilteredResult = indexSet.Contains(updated.Index);
                bool updatedMatchesPredicate = predicate(updated.NewItem);

                if (wasPresentInFilteredResult && updatedMatchesPredicate)
                {
                    // Item still matches: update in place
                    int filterPos = BinarySearchExact(indexMap, updated.Index);
                    if (filterPos >= 0)
                    {
                        result.Update(filterPos, updated.NewItem);
                    }
                }
                else if (wasPresentInFilteredResult && !updatedMatchesPredicate)
                {
                    // Item was matching, now doesn't: remove it
                    int filterPos = BinarySearchExact(indexMap, updated.Index);
                    if (filterPos >= 0)
                    {
                        indexMap.RemoveAt(filterPos);
                        indexSet.Remove(updated.Index);
                        result.RemoveAt(filterPos);
                    }
                }
                else if (!wasPresentInFilteredResult && updatedMatchesPredicate)
                {
                    // Item wasn't matching, now does: add it
                    int insertPos = BinarySearchInsertPoint(indexMap, updated.Index);
                    indexMap.Insert(insertPos, updated.Index);
                    indexSet.Add(updated.Index);
                    result.Insert(insertPos, updated.NewItem);
                }

                break;

            case ListChange<T>.ItemMoved:
            case ListChange<T>.ListReset:
            case ListChange<T>.BatchChange:
                // Rebuild everything
                indexMap.Clear();
                indexSet.Clear();
                var sourceList = source.Value;
                var filteredItems = new List<T>();
                for (int i = 0; i < sourceList.Count; i++)
                {
                    if (predicate(sourceList[i]))
                    {
                        indexMap.Add(i);
                        indexSet.Add(i);
                        filteredItems.Add(sourceList[i]);
                    }
                }

                result.Reset(filteredItems);
                break;
        }
    }

    private static void ApplyOrderedChangeOptimized<T, TKey>(
        ListFeed<T> result,
        IListFeed<T> source,
        Func<T, TKey> keySelector,
        IComparer<TKey> comparer,
        bool descending,
        List<TKey> cachedKeys,
        ListChange<T> change)
    {
        switch (change)
        {
            // The new item's key is compared against cachedKeys, so existing items are never
            // re-keyed. The source index of the add plays no part in the sorted position.
            case ListChange<T>.ItemAdded added:
                TKey addedKey = keySelector(added.Item);
                int insertPos = BinarySearchInsertPointForKey(cachedKeys, addedKey, comparer, descending);
                cachedKeys.Insert(insertPos, addedKey);
                result.Insert(insertPos, added.Item);
                break;

            case ListChange<T>.ItemRemoved removed:
                // Find position by item reference
                int removedPos = FindItemIndex(result.Value, removed.Item);
                if (removedPos >= 0)
                {
                    cachedKeys.RemoveAt(removedPos);
                    result.RemoveAt(removedPos);
                }

                break;

            case ListChange<T>.ItemUpdated updated:
                // Find and remove old position
                int oldPos = FindItemIndex(result.Value, updated.OldItem);
                if (oldPos >= 0)
                {
                    cachedKeys.RemoveAt(oldPos);
                    result.RemoveAt(oldPos);
                }

                // Reinsert at new position
                TKey newKey = keySelector(updated.NewItem);
                int newPos = BinarySearchInsertPointForKey(cachedKeys, newKey, comparer, descending);
                cachedKeys.Insert(newPos, newKey);
                result.Insert(newPos, updated.NewItem);
                break;

            // A move only changes source order, and the sorted output does not depend on source
            // order.
            case ListChange<T>.ItemMoved:
                // Do nothing since the item is already in its correct sorted position
                break;

            case ListChange<T>.ListReset or ListChange<T>.BatchChange:
                // Full resort
                var items = change is ListChange<T>.ListReset reset ? reset.NewItems : source.Value;
                var orderedItems = new List<(T Item, TKey Key)>(items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    orderedItems.Add((items[i], keySelector(items[i])));
                }

                if (descending)
                {
                    orderedItems.Sort((a, b) => comparer.Compare(b.Key, a.Key));
                }
                else
                {
                    orderedItems.Sort((a, b) => comparer.Compare(a.Key, b.Key));
                }

                // cachedKeys is rebuilt in the same loop as the items so the two lists stay paired
                // by position.
                cachedKeys.Clear();
                var sortedItems = new List<T>(orderedItems.Count);
                for (int i = 0; i < orderedItems.Count; i++)
                {
                    sortedItems.Add(orderedItems[i].Item);
                    cachedKeys.Add(orderedItems[i].Key);
                }

                result.Reset(sortedItems);
                break;
        }
    }

    // Binary search helpers

    private static int BinarySearchExact(List<int> sortedList, int value)
    {
        // Standard binary search over ascending ints. The mid calculation avoids computing left +
        // right, which could overflow.
        int left = 0, right = sortedList.Count - 1;
        while (left <= right)
        {
            int mid = left + ((right - left) / 2);
            int midValue = sortedList[mid];

            if (midValue == value)
            {
                return mid;
            }
            else if (midValue < value)
            {
                left = mid + 1;
            }
            else
            {
                right = mid - 1;
            }
        }

        // -1 tells callers the value is absent. Filtered callers check it before touching indexMap
        // or the result.
        return -1; // Not found
    }

    /// <summary>
    /// Lower bound: returns the first position whose value is &gt;= value, or Count if there is
    /// none. For [1, 4, 5] and value 3 it returns 1. For an empty list it returns 0.
    /// </summary>
    private static int BinarySearchInsertPoint(List<int> sortedList, int value)
    {
        int left = 0, right = sortedList.Count;

        while (left < right)
        {
            int mid = left + ((right - left) / 2);

            if (sortedList[mid] < value)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        return left;
    }

    /// <summary>
    /// Upper-bound search on keys kept in sort order. Equal keys count as "not greater", so a new
    /// key goes after existing equal keys. Ascending [1, 3, 3, 5] with key 3 gives 3.
    /// </summary>
    private static int BinarySearchInsertPointForKey<TKey>(
        List<TKey> sortedKeys,
        TKey key,
        IComparer<TKey> comparer,
        bool descending)
    {
        int left = 0, right = sortedKeys.Count;

        while (left < right)
        {
            int mid = left + ((right - left) / 2);
            int compareResult = comparer.Compare(sortedKeys[mid], key);

            if (descending)
            {
                // Negating the comparison lets one loop serve descending lists. For descending [5,
                // 3, 1] and key 4, 5 counts as "before" and 3 as "after", so the result is 1.
                compareResult = -compareResult;
            }

            if (compareResult <= 0)
            {
                left = mid + 1;
            }
            else
            {
                right = mid;
            }
        }

        return left;
    }

    /// <summary>
    /// Linear scan by default equality. For reference types that do not override Equals, this means
    /// matching by reference. Returns -1 when no item matches.
    /// </summary>
    private static int FindItemIndex<T>(IReadOnlyList<T> list, T item)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (EqualityComparer<T>.Default.Equals(list[i], item))
            {
                return i;
            }
        }

        return -1; // Not found
    }
}
