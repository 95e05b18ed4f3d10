/*
 * Checks State<T>: editable values loaded from a function, a value or another feed, with dirty
 * tracking, validation, save, revert and reset. Command builds a RelayCommand with a counter of
 * its CanExecuteChanged events. This lets tests check how often the state notifies its save and
 * revert commands.
 */
using CommunityToolkit.Mvvm.Input;
using static ZalleVo.Feeds.Tests.FeedTests;

namespace ZalleVo.Feeds.Tests;

public class StateTests
{
    /// <summary>
    /// Returns a getter rather than the count, so callers read the counter when they assert, not
    /// when it was created.
    /// </summary>
    private static (RelayCommand Command, Func<int> Notified) Command()
    {
        var command = new RelayCommand(() => { });
        var notified = 0;
        command.CanExecuteChanged += (_, _) => notified++;
        return (command, () => notified);
    }

    [Fact]
    public async Task Create_ValidatesEdits_RefusesInvalidSave_ThenSaves()
    {
        var saved = new List<string>();
        var (saveCommand, saveNotified) = Command();
        var (revertCommand, revertNotified) = Command();
        // Loads "Ada", saves by recording the value, and rejects an empty name with an error on
        // the Name property.
        var state = State<string>.Create(
            ct => Load("Ada", ct),
            async (value, ct) =>
            {
                await Task.Yield();
                saved.Add(value);
            },
            value => value.Length == 0 ? ValidationResult.Error("Name", "required") : ValidationResult.Success,
            saveCommand,
            revertCommand);
        var properties = new List<string?>();
        state.PropertyChanged += (_, e) => properties.Add(e.PropertyName);
        var errorsChanged = new List<string?>();
        state.ErrorsChanged += (_, e) => errorsChanged.Add(e.PropertyName);
        var completed = new List<SaveCompletedEventArgs>();
        state.SaveCompleted += (_, e) => completed.Add(e);

        Assert.Equal("Ada", await state.Feed);
        // Setting CurrentValue to an empty string makes the state dirty and invalid.
        state.CurrentValue = "";

        Assert.True(state.IsDirty);
        Assert.True(state.HasErrors);
        Assert.Equal(["required"], state.GetErrors("Name").Cast<string>());
        // The same error is also reported under Value.
        Assert.Equal(["required"], state.GetErrors("Value").Cast<string>());
        Assert.Contains("Name", errorsChanged);
        // Saving an invalid value throws and never calls the save function.
        await Assert.ThrowsAsync<InvalidOperationException>(() => state.SaveAsync());
        Assert.Empty(saved);

        state.Update("Grace");
        // A valid save clears dirty and errors and reports one successful completion.
        await state.SaveAsync();

        Assert.False(state.HasErrors);
        Assert.False(state.IsDirty);
        Assert.Equal(["Grace"], saved);
        Assert.True(Assert.Single(completed).Success);
        Assert.Contains(nameof(state.IsDirty), properties);
        Assert.Contains(nameof(state.Value), properties);
        // Expected notification counts of the save and revert commands over the whole test: 4 and
        // 2.
        Assert.Equal(4, saveNotified());
        Assert.Equal(2, revertNotified());
    }

    [Fact]
    public async Task CreateDeferred_UpsertResetAndMarks_AndRevertReloads()
    {
        var loads = 0;
        // Nothing loads at creation. The first load, started by RevertAsync, gives 1 * 10 = 10.
        var state = State<int>.CreateDeferred(ct => Load(++loads * 10, ct));
        Assert.False(state.HasValue);

        // The first Upsert on an empty state sets a clean value. The second, on top of it, counts
        // as an edit and makes the state dirty.
        state.Upsert(5);
        Assert.Equal(5, state.Value);
        Assert.False(state.IsDirty);
        state.Upsert(6);
        Assert.True(state.IsDirty);

        var properties = new List<string?>();
        state.PropertyChanged += (_, e) => properties.Add(e.PropertyName);
        await state.RevertAsync();
        Assert.Equal(10, state.Value);
        Assert.Contains(nameof(state.IsLoading), properties);
        Assert.False(state.IsDirty);

        state.MarkDirty();
        Assert.True(state.IsDirty);
        state.MarkClean();
        Assert.False(state.IsDirty);
        state.Update(4);
        // Unlike Update, Reset replaces the value and clears dirty.
        state.Reset(3);
        Assert.Equal(3, state.Value);
        Assert.False(state.IsDirty);

        // Validation allows at most one item.
        var list = State<List<int>>.FromValue([1], validateFunc: items => items.Count > 1 ? ValidationResult.Error("one only") : ValidationResult.Success);
        // The function form of Update edits the list in place and returns it. The state still
        // counts this as dirty and revalidates it.
        list.Update(items =>
        {
            items.Add(2);
            return items;
        });
        Assert.True(list.IsDirty);
        Assert.True(list.HasErrors);
    }

    [Fact]
    public async Task SaveAsync_RefusesWithoutSaveFunction_AndReportsAFailingSave()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => State<int>.FromValue(1).SaveAsync());

        // The save function throws, so SaveAsync rethrows, SaveCompleted carries the error and the
        // value stays dirty.
        var state = State<int>.FromValue(1, (_, _) => throw new IOException("disk"));
        var completed = new List<SaveCompletedEventArgs>();
        state.SaveCompleted += (_, e) => completed.Add(e);
        state.Update(2);

        await Assert.ThrowsAsync<IOException>(() => state.SaveAsync());
        Assert.IsType<IOException>(Assert.Single(completed).Error);
        Assert.True(state.IsDirty);

        var release = new TaskCompletionSource();
        // The save waits on release, so an edit can happen while it runs.
        var slow = State<int>.FromValue(1, (_, _) => release.Task);
        slow.Update(2);
        var save = slow.SaveAsync();
        // The value becomes 3 while 2 is being saved, so the state is expected to stay dirty once
        // that save ends.
        slow.Update(3);
        release.SetResult();
        await save;
        Assert.True(slow.IsDirty);
    }

    [Fact]
    public async Task FromValue_RevertsToTheValue()
    {
        var state = State<string>.FromValue("a");
        state.Update("b");
        Assert.True(state.IsDirty);

        // Revert restores the value "a" given to FromValue.
        await state.RevertAsync();

        Assert.Equal("a", state.Value);
        Assert.False(state.IsDirty);
    }

    [Fact]
    public async Task FromFeed_FollowsSourceWhileClean_KeepsEditWhileDirty_AndRevertsToLastSourceValue()
    {
        var (revertCommand, revertNotified) = Command();
        var source = Feed<int>.Create(ct => Load(1, ct));
        await source;
        var state = State<int>.FromFeed(source, null, null, null, revertCommand);

        Assert.Equal(1, state.Value);
        // While clean, the state follows source updates.
        source.UpdateValue(2);
        Assert.Equal(2, state.Value);

        state.Update(7);
        // After an edit, the state keeps 7, ignores the source and stays dirty.
        source.UpdateValue(3);
        Assert.Equal(7, state.Value);
        Assert.True(state.IsDirty);

        // Revert takes the source's latest value, 3, not the value it had at creation.
        await state.RevertAsync();
        Assert.Equal(3, state.Value);
        Assert.False(state.IsDirty);
        Assert.Equal(2, revertNotified());

        var loading = Feed<string>.Create(ct => Load("", ct));
        // The source is still loading here, so the empty string it loads later has to be validated
        // when it arrives.
        var pending = State<string>.FromFeed(loading, null, value => value.Length == 0 ? ValidationResult.Error("required") : ValidationResult.Success);
        await Until(loading, f => f.HasValue);
        Assert.True(pending.HasErrors);
    }
}
