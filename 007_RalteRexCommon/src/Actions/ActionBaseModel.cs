using RalteRex.Common.Models;

namespace RalteRex.Common.Actions;

/// <summary>
/// Base for a single action; activation goes through UpdateIsActivated, which calls EnterAction or
/// ExitAction exactly once per state change.
/// </summary>
public abstract class ActionBaseModel(ICameraInterface cameraInterface) : IDisposable
{
    /// <summary>
    /// Gets whether the action is active.
    /// This property should be set by the child class, when overriding EnterAction and ExitAction.
    /// </summary>
    public bool IsActivated { get; protected set; }

    protected ICameraInterface _cameraInterface = cameraInterface;

    // Action model events
    public event EventHandler<bool>? IsActivatedChanged;

    /// <summary>
    /// Raised when the action's persisted configuration (sizes, points, …) changes through
    /// in-place editing rather than a view round-trip.
    /// </summary>
    public event EventHandler? ModelChanged;

    public void NotifyModelChanged() => ModelChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Gets the current configuration of the action model.
    /// </summary>
    /// <returns>Configuration.</returns>
    public abstract ActionConfigBase GetConfig();

    /// <summary>
    /// Handles entering the action.
    /// </summary>
    /// <param name="videoTimestamp">Current video timestamp (or <see langword="null"/> if action executed outside of detection, such as from test buttons).</param>
    public virtual void EnterAction(DateTime? videoTimestamp) { }

    /// <summary>
    /// Handles exiting the action.
    /// </summary>
    public virtual void ExitAction() { }

    // Action VM can pass us video recording events, so we have a chance to update recording timestamp
    public event EventHandler<VideoRecordedEventArgs>? VideoRecorded;

    protected void OnVideoRecorded(VideoRecordedEventArgs args)
    {
        VideoRecorded?.Invoke(this, args);
    }

    /// <summary>
    /// Repeated calls with the same state return early, so the enter and exit hooks never run twice
    /// in a row.
    /// </summary>
    public void UpdateIsActivated(bool isActivated, DateTime? videoTimestamp)
    {
        if (IsActivated == isActivated)
            return;

        // Set before the hooks run, so overrides already see the new state.
        IsActivated = isActivated;

        if (isActivated)
            EnterAction(videoTimestamp);
        else
            ExitAction();

        // Raised after the hook, so listeners observe the action's work already started or
        // stopped.
        IsActivatedChanged?.Invoke(this, isActivated);
    }

    // IDsiposable implementation
    protected virtual void OnDispose()
    {
    }

    /// <summary>
    /// Only runs OnDispose; subscribers to the events here are not cleared.
    /// </summary>
    public void Dispose()
    {
        OnDispose();
    }
}
