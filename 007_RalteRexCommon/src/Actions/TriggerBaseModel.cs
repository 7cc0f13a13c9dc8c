using RalteRex.Common.Models;
using RalteRex.Common.Models.ObjectDetection;

namespace RalteRex.Common.Actions;

/// <summary>
/// Base for a trigger; Result changes only through UpdateResult, which applies InvertOutput and
/// raises ResultChanged on change.
/// </summary>
public abstract class TriggerBaseModel(ICameraInterface cameraInterface) : IAsyncDisposable
{
    // Trigger model events
    public event EventHandler<bool>? ResultChanged;

    /// <summary>
    /// Raised when the trigger's persisted configuration (sizes, polygons, …) changes through
    /// in-place editing rather than a view round-trip.
    /// </summary>
    public event EventHandler? ModelChanged;

    public void NotifyModelChanged() => ModelChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Timestamp of the most recently processed frame, as recorded by the video stream.
    /// For recorded video this is the position within the recording, which lets continuous
    /// triggers time out on playback instead of merely on wall-clock elapsed since the last run.
    /// </summary>
    public DateTime? LastFrameTimestamp { get; private set; }

    protected readonly ICameraInterface _cameraInterface = cameraInterface;

    public Guid Id { get; protected set; }

    public virtual void OnFrameReceived(IVideoFrame frame)
    {
        // Derived overrides must call the base, or LastFrameTimestamp stops advancing and
        // playback-based timeouts stall.
        LastFrameTimestamp = frame.Timestamp;
    }
    public virtual void OnPredictionsReceived(Prediction[] detections) { }
    public virtual void OnTick100Ms() { }

    /// <summary>
    /// Re-evaluates the trigger against its most recent inputs. <paramref name="ignoreTiming"/>
    /// bypasses time-based gating (cooldown, minimum active duration) so the result can be
    /// recomputed immediately, e.g. after a user edit.
    /// </summary>
    protected virtual void Update(bool ignoreTiming = false) { }

    /// <summary>
    /// Object labels the trigger is currently matching, for display during playback.
    /// Empty when the trigger does not match on object detections.
    /// </summary>
    public virtual IReadOnlyList<string> ActiveObjectLabels => [];

    /// <summary>
    /// Detection regions the trigger is currently matching, for display during playback.
    /// Empty when the trigger does not match on image regions.
    /// </summary>
    public virtual IReadOnlyList<DetectedRegion> ActiveRegions => [];

    /// <summary>
    /// Whether the trigger evaluates for free, without any model outputs. Cheap triggers are
    /// evaluated whenever the camera goes active; the rest are evaluated (and buffered) every
    /// detection cycle, so their cost is paid as soon as a camera has a relevant action.
    /// </summary>
    public virtual bool IsZeroCost => false;

    public bool Result { get; protected set; }

    protected void UpdateResult(bool forceActive)
    {
        // Inversion is applied here, so subclasses always pass the raw match; for example, a raw
        // true with InvertOutput set stores false.
        bool outcome = InvertOutput ? !forceActive : forceActive;

        // ResultChanged fires only on a real transition, not on every evaluation.
        if (Result != outcome)
        {
            Result = outcome;
            ResultChanged?.Invoke(this, outcome);
        }
    }

    private bool _invertOutput;
    public bool InvertOutput
    {
        get => _invertOutput;
        set
        {
            _invertOutput = value;
            // Re-evaluates at once, ignoring cooldown, so flipping inversion shows immediately
            // rather than waiting for the next frame or tick.
            Update(ignoreTiming: true);
        }
    }

    // Methods to be overridden by child class
    public abstract Task Load(CancellationToken token);
    public abstract Task Unload();
    public abstract ActionTriggerConfigBase GetConfig();

    /// <summary>
    /// Default has nothing to release; overrides that hold resources should release them here.
    /// </summary>
    public virtual ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
