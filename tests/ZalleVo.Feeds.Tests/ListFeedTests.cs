/*
 * Checks ListChange kinds applied to plain lists, pooled ListChangedEventArgs and the changes
 * ListFeed publishes for each edit. It also checks list operators, which must stay equal to LINQ
 * over the current items. ChangeSource raises chosen changes directly, with no ListFeed behind
 * them.
 */
namespace ZalleVo.Feeds.Tests;

public class ListFeedTests
{
    [Fact]
    public void ListChange_AppliesEachKindToAList()
    {
        var list = new List<string> { "a", "b", "c" };

        // Applied in order: add d at 3 gives [a,b,c,d], removing a at 0 gives [b,c,d], updating b
        // to B at 0 gives [B,c,d], and moving d from 2 to 0 gives [d,B,c].
        ListChange<string>.Batch(
        [
            ListChange<string>.Add("d", 3),
            ListChange<string>.Remove("a", 0),
            ListChange<string>.Update("b", "B", 0),
            ListChange<string>.Move("d", 2, 0),
        ]).ApplyTo(list);
        Assert.Equal(["d", "B", "c"], list);

        // Reset replaces the whole contents.
        ListChange<string>.Reset(["x"]).ApplyTo(list);
        Assert.Equal(["x"], list);
    }

    [Fact]
    public void ListChangedEventArgs_CarriesTheChange_AndIsReusedAfterReturn()
    {
        var first = ListChange<long>.Add(1, 0);
        var args = ListChangedEventArgs<long>.Rent(first);
        Assert.Same(first, args.Change);
        // After Return, the next Rent hands back the same instance holding the new change, so a
        // handler must not keep the args.
        args.Return();

        var second = ListChange<long>.Remove(1, 0);
        var again = ListChangedEventArgs<long>.Rent(second);
        Assert.Same(args, again);
        Assert.Same(second, again.Change);
    }

    [Fact]
    public void ListFeed_PublishesEachEditAsItsChange_WithValueAlreadyUpdated()
    {
        var feed = ListFeed<int>.FromItems([1, 2, 3]);
        var changes = new List<(ListChange<int>, int[])>();
        // Copies Value inside the handler to show the items are already updated when the event
        // fires.
        feed.ItemsChanged += (_, e) => changes.Add((e.Change, feed.Value.ToArray()));

        // Starting from [1,2,3]: inserting 9 at 0 gives [9,1,2,3], removing at 1 drops the 1 to
        // give [9,2,3], updating index 0 from 9 to 8 gives [8,2,3], and moving 8 from 0 to 2 gives
        // [2,3,8].
        feed.Insert(0, 9);
        feed.RemoveAt(1);
        feed.Update(0, 8);
        feed.Move(0, 2);
        // Clear and then insert are published as one BatchChange holding two changes, leaving [5].
        feed.BatchUpdate(editor =>
        {
            editor.Clear();
            editor.Insert(0, 5);
        });
        feed.Reset([7, 6]);

        Assert.Equal(new ListChange<int>.ItemAdded(9, 0), changes[0].Item1);
        Assert.Equal(new ListChange<int>.ItemRemoved(1, 1), changes[1].Item1);
        Assert.Equal(new ListChange<int>.ItemUpdated(9, 8, 0), changes[2].Item1);
        Assert.Equal(new ListChange<int>.ItemMoved(8, 0, 2), changes[3].Item1);
        Assert.Equal([2, 3, 8], changes[3].Item2);
        var batch = Assert.IsType<ListChange<int>.BatchChange>(changes[4].Item1);
        Assert.Equal(2, batch.Changes.Count);
        Assert.Equal([5], changes[4].Item2);
        Assert.Equal([7, 6], feed.Value);
    }

    [Fact]
    public void Operators_StayInStepWithEveryEdit()
    {
        var source = ListFeed<int>.FromItems([3, 1, 4, 1, 5]);
        var doubled = source.Select(x => x * 2);
        var indexed = source.Select((x, i) => $"{i}:{x}");
        var odd = source.Where(x => x % 2 == 1);
        var ascending = source.OrderBy(x => x);
        var descending = source.OrderByDescending(x => x);
        var firstTwo = source.Take(2);
        var rest = source.Skip(2);
        // Every operator is built before the edits, so it has to follow the changes rather than
        // read the final list once.
        var distinct = source.Distinct();

        // Starting from [3,1,4,1,5]: inserting 9 at 1 gives [3,9,1,4,1,5], removing at 0 gives
        // [9,1,4,1,5], updating index 1 to 2 gives [9,2,4,1,5], and moving 9 from 0 to 4 gives
        // [2,4,1,5,9]. The batch inserts 7 at 0 and removes the 9 at 5, leaving [7,2,4,1,5].
        source.Insert(1, 9);
        source.RemoveAt(0);
        source.Update(1, 2);
        source.Move(0, 4);
        source.BatchUpdate(editor =>
        {
            editor.Insert(0, 7);
            editor.RemoveAt(5);
        });

        int[] expected = [7, 2, 4, 1, 5];
        Assert.Equal(expected, source.Value);
        Assert.Equal(expected.Select(x => x * 2), doubled.Value);
        Assert.Equal(expected.Select((x, i) => $"{i}:{x}"), indexed.Value);
        Assert.Equal(expected.Where(x => x % 2 == 1), odd.Value);
        Assert.Equal(expected.Order(), ascending.Value);
        Assert.Equal(expected.OrderDescending(), descending.Value);
        Assert.Equal(expected.Take(2), firstTwo.Value);
        Assert.Equal(expected.Skip(2), rest.Value);
        Assert.Equal(expected.Distinct(), distinct.Value);

        // Reset to duplicates: doubled gives [4,4], Distinct keeps one 2, and no odd item remains.
        source.Reset([2, 2]);
        Assert.Equal([4, 4], doubled.Value);
        Assert.Equal([2], distinct.Value);
        Assert.Empty(odd.Value);
    }

    [Fact]
    public void Where_StaysInStepAfterInsertAndMove()
    {
        var inserted = ListFeed<int>.FromItems([5, 3, 8, 1]);
        var afterInsert = inserted.Where(x => x > 2);
        // The filter over [5,3,8,1] is [5,3,8]. Inserting 7 gives [7,5,3,8], removing source index
        // 2 (the 3) gives [7,5,8], and updating the 5 to 0 drops it, giving [7,8].
        inserted.Insert(0, 7);
        Assert.Equal([7, 5, 3, 8], afterInsert.Value);
        inserted.RemoveAt(2);
        Assert.Equal([7, 5, 8], afterInsert.Value);
        inserted.Update(1, 0);
        Assert.Equal([7, 8], afterInsert.Value);

        var moved = ListFeed<int>.FromItems([1, 5, 9]);
        var afterMove = moved.Where(x => x > 2);
        // Moving 9 from 2 to 0 gives [9,1,5], filtered to [9,5]. Removing the 9 at source index 0
        // leaves [5].
        moved.Move(2, 0);
        Assert.Equal([9, 5], afterMove.Value);
        moved.RemoveAt(0);
        Assert.Equal([5], afterMove.Value);
    }

    [Fact]
    public void IndexedSelect_RecomputesAfterBatch()
    {
        var source = ListFeed<int>.FromItems([0, 8, 7, 1]);
        var indexed = source.Select((x, i) => $"{i}:{x}");

        // Inserting 9 at 0 gives [9,0,8,7,1], then index 1 (the 0) becomes 9. Every later item's
        // index label shifts by one.
        source.BatchUpdate(editor =>
        {
            editor.Insert(0, 9);
            editor.Update(1, 9);
        });

        Assert.Equal(["0:9", "1:9", "2:8", "3:7", "4:1"], indexed.Value);
    }

    private sealed class ChangeSource : IListFeed<int>
    {
        public IReadOnlyList<int> Value { get; set; } = [];
        /// <summary>
        /// StateChanged is ignored here. Only ItemsChanged reaches the operators.
        /// </summary>
        public event EventHandler<FeedStateChangedEventArgs> StateChanged { add { } remove { } }
        public event EventHandler<ListChangedEventArgs<int>>? ItemsChanged;
        /// <summary>
        /// Raises the given change with rented event args.
        /// </summary>
        public void Raise(ListChange<int> change) => ItemsChanged?.Invoke(this, ListChangedEventArgs<int>.Rent(change));
    }

    [Fact]
    public void Select_MapsTheItemsOfAResetInsideABatch()
    {
        var source = new ChangeSource { Value = [1] };
        var doubled = source.Select(x => x * 2);

        // The reset inside the batch gives [3,4], then 5 is added at 2. Select has to map the
        // reset's items too, doubling them to [6,8,10].
        source.Raise(ListChange<int>.Batch([ListChange<int>.Reset([3, 4]), ListChange<int>.Add(5, 2)]));

        Assert.Equal([6, 8, 10], doubled.Value);
    }

    [Fact]
    public void AggregateAndAsFeed_FollowTheSource()
    {
        var source = ListFeed<int>.FromItems([1, 2]);
        var sum = source.Aggregate(items => items.Sum());
        var count = source.AggregateWithItemChanges(items => items.Count);
        var snapshot = source.AsFeed();
        // Kept to show that a value already read from AsFeed is not changed by later edits.
        var before = snapshot.Value;

        // Appending 3 gives a sum of 6 and a count of 3.
        source.Insert(2, 3);

        Assert.Equal(6, sum.Value);
        Assert.Equal(3, count.Value);
        Assert.Equal([1, 2, 3], snapshot.Value);
        Assert.Equal([1, 2], before);
    }
}
