using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;

namespace ZalleVo.Feeds;

/// <summary>
/// Represents a mutable, editable state over an immutable Feed value.
/// Extends readonly Feed&lt;T&gt; with save/revert, validation, and INotifyPropertyChanged support.
/// Designed for MVVM binding scenarios.
/// </summary>
public sealed class State<T> : IFeed<T>, INotifyPropertyChanged, INotifyDataErrorInfo, IDisposable {
    private readonly Func<CancellationToken, Task<T>> _loadFunc;
    private readonly Func<T, CancellationToken, Task>? _saveFunc;
    private readonly Func<T, ValidationResult>? _validateFunc;
    private readonly bool _autoLoad;

    private Feed<T> _feed;
    private Feed<T>? _sourceFeed;
    private bool _isDirty;
    private bool _isSaving;
    private T? _lastSavedValue;
    private ValidationResult _validationResult = ValidationResult.Success;
    private readonly List<ICommand> _saveCommands = new();
    private readonly List<ICommand> _revertCommands = new();

    private State(
        Func<CancellationToken, Task<T>> loadFunc,
        Func<T, CancellationToken, Task>? saveFunc,
        Func<T, ValidationResult>? validateFunc,
        bool autoLoad) {
        _loadFunc = loadFunc;
        _saveFunc = saveFunc;
        _validateFunc = validateFunc;
        _autoLoad = autoLoad;
        // Placeholder only. FromValue and FromFeed pass a null load function, so they get a
        // default-valued feed here and replace it before SetupEventHandlers runs.
        _feed = InitializeFeed(loadFunc, autoLoad);
    }

    #region Feed Property Forwarding

    /// <summary>
    /// The underlying immutable Feed containing the current async state.
    /// </summary>
    public Feed<T> Feed {
        get => _feed;
        private set {
            // Reassigning the same instance raises nothing. Every forwarded property reads through
            // Feed, so all of them are re-raised when the instance changes.
            if (ReferenceEquals(_feed, value)) return;
            _feed = value;
            OnPropertyChanged(nameof(Feed));
            OnPropertyChanged(nameof(CurrentValue));
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(FeedState));
            OnPropertyChanged(nameof(IsLoading));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(HasValue));
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>Forward Feed.State as FeedState.</summary>
    FeedState IFeed<T>.State => Feed.State;

    /// <summary>Forward Feed.State as FeedState for convenience.</summary>
    public FeedState FeedState => Feed.State;

    /// <summary>Forward Feed.IsLoading.</summary>
    public bool IsLoading => Feed.IsLoading;

    /// <summary>Forward Feed.HasError.</summary>
    public bool HasError => Feed.HasError;

    /// <summary>Forward Feed.HasValue.</summary>
    public bool HasValue => Feed.HasValue;

    /// <summary>Forward Feed.Value.</summary>
    public T? Value => Feed.Value;

    /// <summary>
    /// Gets or sets the current value. Setting this property automatically calls Update,
    /// making it the preferred property for XAML ComboBox/ListBox bindings with TwoWay mode.
    /// </summary>
    public T? CurrentValue {
        get => Feed.Value;
        set {
            // Null writes are ignored, so a two-way binding that pushes null leaves the current
            // value unchanged and does not mark the state dirty.
            if (value != null) Update(value);
        }
    }

    /// <summary>Forward Feed.Error.</summary>
    public Exception? Error => Feed.Error;

    /// <summary>True if the Feed is currently paused.</summary>
    public bool IsPaused => Feed.IsPaused;

    /// <summary>Event raised when Feed pause state changes.</summary>
    public event EventHandler<bool>? PausedChanged {
        // Handlers attach to whichever Feed instance is current at subscription time and stay with
        // that instance.
        add => Feed.PausedChanged += value;
        remove => Feed.PausedChanged -= value;
    }

    #endregion

    #region State-Specific Properties

    /// <summary>True if the current value differs from the last loaded/saved value.</summary>
    public bool IsDirty {
        get => _isDirty;
        private set {
            if (_isDirty == value) return;
            _isDirty = value;
            OnPropertyChanged(nameof(IsDirty));
            DirtyChanged?.Invoke(this, value);
            NotifySaveCommands();
            NotifyRevertCommands();
        }
    }

    /// <summary>True if a save operation is currently in progress.</summary>
    public bool IsSaving {
        get => _isSaving;
        private set {
            if (_isSaving == value) return;
            _isSaving = value;
            OnPropertyChanged(nameof(IsSaving));
        }
    }

    /// <summary>True if the value has validation errors.</summary>
    public bool HasErrors => _validationResult.HasErrors;

    /// <summary>Collection of all validation error messages.</summary>
    public IReadOnlyList<string> ValidationErrors => _validationResult.AllErrors;

    /// <summary>The full validation result with property-specific errors.</summary>
    public ValidationResult ValidationResult => _validationResult;

    /// <summary>Event raised when Feed state changes.</summary>
    public event EventHandler<FeedStateChangedEventArgs> StateChanged {
        add => Feed.StateChanged += value;
        remove => Feed.StateChanged -= value;
    }

    /// <summary>Event raised when IsDirty state changes.</summary>
    public event EventHandler<bool>? DirtyChanged;

    /// <summary>Event raised when save completes.</summary>
    public event EventHandler<SaveCompletedEventArgs>? SaveCompleted;

    /// <summary>Occurs when a property value changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Occurs when validation errors change.</summary>
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    #endregion

    #region Initialization

    private static Feed<T> InitializeFeed(Func<CancellationToken, Task<T>>? loadFunc, bool autoLoad) {
        if (loadFunc == null)
            return Feed<T>.FromValue(default!);

        return autoLoad
            ? Feed<T>.Create(loadFunc)
            : Feed<T>.CreateDeferred(loadFunc);
    }

    /// <summary>
    /// Must run after _feed is final and the commands are added. It subscribes to the instance held
    /// in _feed at this moment, so a feed assigned later would not be observed.
    /// </summary>
    private void SetupEventHandlers() {
        _feed.StateChanged += OnFeedStateChanged;

        // Track last saved value once value is first loaded
        if (_autoLoad && _loadFunc != null) {
            _feed.StateChanged += (s, e) => {
                // The baseline is taken only from the first loaded value. Later loads leave it
                // alone; RefreshAsync sets it explicitly.
                if (e.NewState.HasFlag(FeedState.HasValue) && _feed.Value != null && _lastSavedValue == null) {
                    // For auto-loading states, set the last saved value on first load
                    _lastSavedValue = _feed.Value;
                }
            };
        }

        // Subscribe to source Feed updates if FromFeed() was used
        if (_sourceFeed != null) {
            // Only FromFeed sets _sourceFeed, so only those states follow the source.
            _sourceFeed.StateChanged += OnSourceFeedStateChanged;
        }
    }

    private void OnSourceFeedStateChanged(object? sender, FeedStateChangedEventArgs e) {
        // When source Feed has a value, update our baseline and value if not dirty
        if (e.NewState.HasFlag(FeedState.HasValue) && _sourceFeed != null) {
            var sourceValue = _sourceFeed.Value;
            if (sourceValue != null) {
                // The baseline always follows the source, even while the user is editing.
                _lastSavedValue = sourceValue;

                // Update our Feed with the new value if not currently editing
                if (!IsDirty) {
                    _feed.UpdateValue(sourceValue);
                    OnPropertyChanged(nameof(Value));
                    OnPropertyChanged(nameof(CurrentValue));
                    Validate();
                }
                else {
                    // If dirty, check if the new source value matches current edited value
                    if (EqualityComparer<T>.Default.Equals(_feed.Value, sourceValue)) {
                        IsDirty = false;
                    }
                }
            }
        }
    }

    private void OnFeedStateChanged(object? sender, FeedStateChangedEventArgs e) {
        // Fire all Feed-related property changed events for proper binding updates
        OnPropertyChanged(nameof(FeedState));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(HasValue));
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(CurrentValue));
        OnPropertyChanged(nameof(Error));
    }

    private void OnPropertyChanged(string propertyName) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void OnErrorsChanged(string propertyName) {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
    }

    #endregion

    #region Static Factory Methods

    public static State<T> Create(
       Func<CancellationToken, Task<T>> loadFunc,
       Func<T, CancellationToken, Task>? saveFunc = null,
       Func<T, ValidationResult>? validateFunc = null) {
        var state = new State<T>(loadFunc, saveFunc, validateFunc, autoLoad: true);
        state.SetupEventHandlers();
        return state;
    }

    public static State<T> Create(
        Func<CancellationToken, Task<T>> loadFunc,
        Func<T, CancellationToken, Task>? saveFunc,
        Func<T, ValidationResult>? validateFunc,
        ICommand? saveCommand,
        ICommand? revertCommand) {
        var state = new State<T>(loadFunc, saveFunc, validateFunc, autoLoad: true);
        if (saveCommand != null) state._saveCommands.Add(saveCommand);
        if (revertCommand != null) state._revertCommands.Add(revertCommand);
        state.SetupEventHandlers();
        return state;
    }

    public static State<T> CreateDeferred(
        Func<CancellationToken, Task<T>> loadFunc,
        Func<T, CancellationToken, Task>? saveFunc = null,
        Func<T, ValidationResult>? validateFunc = null) {
        var state = new State<T>(loadFunc, saveFunc, validateFunc, autoLoad: false);
        state.SetupEventHandlers();
        return state;
    }

    public static State<T> CreateDeferred(
        Func<CancellationToken, Task<T>> loadFunc,
        Func<T, CancellationToken, Task>? saveFunc,
        Func<T, ValidationResult>? validateFunc,
        ICommand? saveCommand,
        ICommand? revertCommand) {
        var state = new State<T>(loadFunc, saveFunc, validateFunc, autoLoad: false);
        if (saveCommand != null) state._saveCommands.Add(saveCommand);
        if (revertCommand != null) state._revertCommands.Add(revertCommand);
        state.SetupEventHandlers();
        return state;
    }

    public static State<T> FromValue(
        T value,
        Func<T, CancellationToken, Task>? saveFunc = null,
        Func<T, ValidationResult>? validateFunc = null) {
        // No load function is passed, so RefreshAsync throws for this state and RevertAsync falls
        // back to the saved value.
        var state = new State<T>(null!, saveFunc, validateFunc, autoLoad: false) {
            Feed = Feed<T>.FromValue(value),
            _lastSavedValue = value
        };
        state.SetupEventHandlers();
        state.Validate();
        return state;
    }

    public static State<T> FromValue(
        T value,
        Func<T, CancellationToken, Task>? saveFunc,
        Func<T, ValidationResult>? validateFunc,
        ICommand? saveCommand,
        ICommand? revertCommand) {
        var state = new State<T>(null!, saveFunc, validateFunc, autoLoad: false) {
            Feed = Feed<T>.FromValue(value),
            _lastSavedValue = value
        };
        if (saveCommand != null) state._saveCommands.Add(saveCommand);
        if (revertCommand != null) state._revertCommands.Add(revertCommand);
        state.SetupEventHandlers();
        state.Validate();
        return state;
    }

    /// <summary>
    /// Creates a State from an existing Feed.
    /// Useful for E2E pipelines where the source is fetched elsewhere.
    /// The State will observe the source Feed and update when it changes.
    /// </summary>
    /// <param name="sourceFeed">The source Feed to observe</param>
    /// <param name="saveFunc">Optional function to save the value</param>
    /// <param name="validateFunc">Optional validation function</param>
    /// <returns>A new State observing the source Feed</returns>
    public static State<T> FromFeed(
        Feed<T> sourceFeed,
        Func<T, CancellationToken, Task>? saveFunc = null,
        Func<T, ValidationResult>? validateFunc = null) {
        ArgumentNullException.ThrowIfNull(sourceFeed);

        // The source may still be pending here. The baseline is corrected when the value arrives,
        // either in the load below or in OnSourceFeedStateChanged.
        var state = new State<T>(null!, saveFunc, validateFunc, autoLoad: false) {
            _sourceFeed = sourceFeed,
            _lastSavedValue = sourceFeed.Value
        };

        // If source Feed has a value, create one from it; otherwise create pending
        if (sourceFeed.HasValue && sourceFeed.Value != null) {
            state._feed = Feed<T>.FromValue(sourceFeed.Value);
        }
        else {
            state._feed = Feed<T>.Create(async (ct) => {
                // The inner feed awaits the source's value, so it loads once the source does.
                var result = await sourceFeed;
                state._lastSavedValue = result;
                return result;
            });
        }

        state.SetupEventHandlers();
        state.Validate();
        return state;
    }

    /// <summary>
    /// Creates a State from an existing Feed with save/revert commands.
    /// </summary>
    public static State<T> FromFeed(
        Feed<T> sourceFeed,
        Func<T, CancellationToken, Task>? saveFunc,
        Func<T, ValidationResult>? validateFunc,
        ICommand? saveCommand,
        ICommand? revertCommand) {
        ArgumentNullException.ThrowIfNull(sourceFeed);

        var state = new State<T>(null!, saveFunc, validateFunc, autoLoad: false) {
            _sourceFeed = sourceFeed,
            _lastSavedValue = sourceFeed.Value
        };
        if (saveCommand != null) state._saveCommands.Add(saveCommand);
        if (revertCommand != null) state._revertCommands.Add(revertCommand);

        if (sourceFeed.HasValue && sourceFeed.Value != null) {
            state._feed = Feed<T>.FromValue(sourceFeed.Value);
        }
        else {
            state._feed = Feed<T>.Create(async (ct) => {
                var result = await sourceFeed;
                state._lastSavedValue = result;
                return result;
            });
        }

        state.SetupEventHandlers();
        state.Validate();
        return state;
    }

    #endregion

    #region State-Specific Methods

    /// <summary>
    /// Updates the current value and marks the state as dirty.
    /// Triggers validation automatically.
    /// </summary>
    public void Update(T value) {
        // Setting an equal value is a full no-op: no notifications, no validation, and dirtiness
        // is unchanged.
        if (EqualityComparer<T>.Default.Equals(Feed.Value, value)) return;

        _feed.UpdateValue(value);
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(CurrentValue));
        // Validation runs before IsDirty is set, so commands notified by the IsDirty setter
        // already see the new HasErrors.
        Validate();
        // Dirtiness is recomputed against the baseline, so editing back to it clears the flag. For
        // example, with baseline 5, Update(7) makes it dirty and Update(5) makes it clean again.
        IsDirty = !EqualityComparer<T>.Default.Equals(value, _lastSavedValue);
    }

    /// <summary>
    /// Updates the value using a transformation function.
    /// Useful for updating mutable properties on reference types.
    /// </summary>
    public void Update(Func<T, T> mutator) {
        // With no value present, the mutator receives default.
        var value = mutator(Feed.Value!);
        // A mutator that changes the same instance in place and returns it would be swallowed by
        // Update(T)'s equality check. A null result or a new instance takes the normal compare
        // path.
        if (value is null || !ReferenceEquals(value, Feed.Value)) {
            Update(value);
            return;
        }

        // Changed in place: the saved value is the same instance, so it can't be compared
        _feed.UpdateValue(value);
        Validate();
        // This is always dirty, even if the in-place change restored the original content.
        IsDirty = true;
    }

    /// <summary>
    /// Upserts a value: if the State has a value, updates it; otherwise, resets it.
    /// </summary>
    public void Upsert(T value) {
        if (!HasValue) {
            // Reset clears dirtiness and validates. The baseline is set afterwards so later edits
            // compare against the new entity.
            Reset(value);
            _lastSavedValue = value; // New entity, treat as last saved
        }
        else {
            Update(value);
        }
    }

    /// <summary>
    /// Upserts a value using factory functions: if no value exists, creates it; if it exists, updates it.
    /// Perfect for entity forms where you might be creating new or editing existing.
    /// </summary>
    public void Upsert(Func<T> createFunc, Func<T, T> updateFunc) {
        ArgumentNullException.ThrowIfNull(createFunc);
        ArgumentNullException.ThrowIfNull(updateFunc);

        if (!HasValue) {
            var newValue = createFunc();
            Reset(newValue);
            _lastSavedValue = newValue;
        }
        else {
            // Unlike Update(Func), if updateFunc returns a value equal to the current one,
            // Update(T) treats it as a no-op.
            Update(updateFunc(Feed.Value!));
        }
    }

    /// <summary>
    /// Saves the current value using the provided save function.
    /// Throws if validation fails or save function is null.
    /// </summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default) {
        // These checks throw even while a save is running. Only a valid call made during an
        // in-flight save reaches the early return below.
        if (_saveFunc == null)
            throw new InvalidOperationException("No save function provided");

        if (!HasValue || Feed.Value == null)
            throw new InvalidOperationException("Cannot save: no value present");

        if (HasErrors)
            throw new InvalidOperationException($"Cannot save: validation errors exist: {string.Join(", ", ValidationErrors)}");

        // Returns at once without waiting for the running save to finish.
        if (IsSaving) return; // Already saving

        IsSaving = true;
        Exception? error = null;

        try {
            // The value is captured before the await, because the user may keep editing while the
            // save runs.
            var value = Feed.Value;
            await _saveFunc(value, cancellationToken);
            _lastSavedValue = value;
            // Compared against the captured value, so edits made during the await keep the state
            // dirty.
            IsDirty = !EqualityComparer<T>.Default.Equals(Feed.Value, value);
        }
        catch (Exception ex) {
            error = ex;
            // Failures, cancellation included, are rethrown to the caller after being recorded for
            // SaveCompleted.
            throw;
        }
        finally {
            IsSaving = false;
            // Raised for both success and failure, after IsSaving has returned to false. It is not
            // raised when the early checks throw or the in-flight guard returns.
            SaveCompleted?.Invoke(this, new SaveCompletedEventArgs(error));
        }
    }

    /// <summary>
    /// Reloads the value using the provided load function.
    /// Useful for pull-to-refresh scenarios.
    /// </summary>
    public async Task RefreshAsync() {
        // Only Create and CreateDeferred supply a load function.
        if (_loadFunc == null)
            throw new InvalidOperationException("No load function provided");

        await _feed.RefreshAsync();

        // If the refresh ends without a value, the previous baseline is kept.
        if (_feed.HasValue && _feed.Value != null) {
            _lastSavedValue = _feed.Value;
        }

        // Dirtiness is cleared unconditionally, so unsaved edits are discarded by a refresh.
        IsDirty = false;
        // The Feed instance is unchanged, so these are raised explicitly; the Feed setter would
        // skip them.
        OnPropertyChanged(nameof(Feed));
        OnPropertyChanged(nameof(Value));
        Validate();
    }

    /// <summary>
    /// Reverts by reloading when a load function exists,
    /// otherwise resets to the last saved value.
    /// </summary>
    public async Task RevertAsync() {
        // With a load function, reverting means reloading from the source rather than restoring
        // the local baseline.
        if (_loadFunc != null) {
            await RefreshAsync();
        }
        else if (_lastSavedValue != null) {
            // For a non-nullable value type the null check above always passes, so this path is
            // taken.
            Reset(_lastSavedValue);
        }
        else {
            throw new InvalidOperationException("Cannot revert: no load function or original value available");
        }
    }

    /// <summary>
    /// Resets the value and marks the state as clean (not dirty).
    /// Useful for initializing editable state with a new value without triggering dirty state.
    /// </summary>
    public void Reset(T value) {
        // The baseline is left as it was; Upsert sets it after calling this.
        _feed.UpdateValue(value);
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(CurrentValue));
        IsDirty = false;
        Validate();
    }

    /// <summary>
    /// Manually marks the value as not dirty (e.g., after external save).
    /// </summary>
    public void MarkClean() {
        // The baseline is unchanged, so the next Update is compared against the old baseline and
        // may mark the state dirty again.
        IsDirty = false;
    }

    /// <summary>
    /// Manually marks the value as dirty.
    /// </summary>
    public void MarkDirty() {
        IsDirty = true;
    }

    /// <summary>Pauses state transitions (e.g., async load).</summary>
    public void Pause() => Feed.Pause();

    /// <summary>Resumes state transitions.</summary>
    public void Resume() => Feed.Resume();

    /// <summary>Toggles pause state.</summary>
    public bool TogglePause() => Feed.TogglePause();

    #endregion

    #region Validation

    private void Validate() {
        if (_validateFunc == null) {
            if (_validationResult.HasErrors) {
                var oldProps = _validationResult.PropertyNames.ToList();
                _validationResult = ValidationResult.Success;
                foreach (var prop in oldProps)
                    OnErrorsChanged(prop);
                OnErrorsChanged(nameof(Value));
                OnErrorsChanged(nameof(CurrentValue));
                OnPropertyChanged(nameof(ValidationErrors));
                OnPropertyChanged(nameof(ValidationResult));
                OnPropertyChanged(nameof(HasErrors));
            }
            return;
        }

        // With no value present, the previous result is kept as it is.
        if (!HasValue) return;

        var oldResult = _validationResult;
        // A validator returning null is treated as success.
        var newResult = _validateFunc(Feed.Value!) ?? ValidationResult.Success;

        // Change is detected by HasErrors and the flattened message list. If both match the
        // previous result, no events are raised.
        if (oldResult.HasErrors != newResult.HasErrors ||
            !oldResult.AllErrors.SequenceEqual(newResult.AllErrors)) {
            _validationResult = newResult;

            // Raised for old and new names alike, so properties that lost their errors are cleared
            // in bindings.
            foreach (var prop in oldResult.PropertyNames.Union(newResult.PropertyNames).Distinct().ToList())
                OnErrorsChanged(prop);

            // GetErrors maps Value and CurrentValue to all errors, so both are raised on any
            // change.
            OnErrorsChanged(nameof(Value));
            OnErrorsChanged(nameof(CurrentValue));
            OnPropertyChanged(nameof(ValidationErrors));
            OnPropertyChanged(nameof(ValidationResult));
            // Save commands are re-notified only when HasErrors flips. Dirty changes notify them
            // separately.
            if (oldResult.HasErrors != newResult.HasErrors) {
                OnPropertyChanged(nameof(HasErrors));
                NotifySaveCommands();
            }
        }
    }

    private void NotifySaveCommands() {
        foreach (var command in _saveCommands) {
            // ICommand has no member for raising CanExecuteChanged from outside, so a public
            // method of this name is looked up by reflection. Commands without one are skipped.
            var method = command.GetType().GetMethod("NotifyCanExecuteChanged");
            method?.Invoke(command, null);
        }
    }

    private void NotifyRevertCommands() {
        foreach (var command in _revertCommands) {
            var method = command.GetType().GetMethod("NotifyCanExecuteChanged");
            method?.Invoke(command, null);
        }
    }

    /// <summary>
    /// Gets validation errors for a property.
    /// For Value and CurrentValue, returns all current errors.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName) {
        // Handle special property names for scalar values
        if (propertyName == "Value" || propertyName == "CurrentValue")
            return _validationResult.AllErrors;

        // Return all errors for this property
        return _validationResult.GetErrors(propertyName);
    }

    /// <summary>
    /// Gets validation errors for a specific property (strongly typed).
    /// For WPF ComboBox/ListBox binding, use this instead of GetErrors.
    /// </summary>
    public IReadOnlyList<string> GetPropertyErrors(string? propertyName)
        => _validationResult.GetErrors(propertyName).ToList();

    #endregion

    #region Cleanup

    public void Dispose() {
        // Removes only the named handlers; the command lists are untouched.
        _feed.StateChanged -= OnFeedStateChanged;
        if (_sourceFeed != null) {
            _sourceFeed.StateChanged -= OnSourceFeedStateChanged;
        }
    }

    #endregion
}

/// <summary>
/// Event args for save completion.
/// </summary>
public sealed class SaveCompletedEventArgs : EventArgs {
    public Exception? Error { get; }
    /// <summary>
    /// Derived from Error, so a null error always means success.
    /// </summary>
    public bool Success => Error == null;

    public SaveCompletedEventArgs(Exception? error) {
        Error = error;
    }
}
