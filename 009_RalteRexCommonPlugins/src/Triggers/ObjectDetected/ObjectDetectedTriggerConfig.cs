/*
 * Holds the settings for a trigger that fires on object detection: the model, the objects to look
 * for, the confidence, timing, zone, size limits and movement filter. It is a record deriving from
 * ActionTriggerConfigBase, and its attributes tell the plugin editor how to label, order and bound
 * each value. Copies go through the explicit copy constructor, so `with` expressions keep every
 * setting.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using RalteRex.Common;
using RalteRex.Common.Actions;
using RalteRex.Common.Configuration;

namespace RalteRex.CommonPlugins.Triggers.ObjectDetected;

internal record ObjectDetectedTriggerConfig : ActionTriggerConfigBase
{
    /// <summary>
    /// Replaces the record's generated copy constructor, which `with` expressions call.
    /// SetsRequiredMembers lets the copy compile without an object initializer. Any new property
    /// must also be assigned here, or copies will silently drop its value.
    /// </summary>
    [SetsRequiredMembers]
    protected ObjectDetectedTriggerConfig(ObjectDetectedTriggerConfig original)
        : base(original)
    {
        MinimumConfidence = original.MinimumConfidence;
        ModelId = original.ModelId;
        Objects = original.Objects;
        ZonesFromLastCamera = original.ZonesFromLastCamera;
        MinimumActivationTime = original.MinimumActivationTime;
        DetectionInterval = original.DetectionInterval;
        InvertOutput = original.InvertOutput;
        SelectedZone = original.SelectedZone;
        MinimumSizeSpecified = original.MinimumSizeSpecified;
        MaximumSizeSpecified = original.MaximumSizeSpecified;
        MinimumSizeWidth = original.MinimumSizeWidth;
        MinimumSizeHeight = original.MinimumSizeHeight;
        MaximumSizeWidth = original.MaximumSizeWidth;
        MaximumSizeHeight = original.MaximumSizeHeight;
        MovingObjectsOnly = original.MovingObjectsOnly;
        MovementThreshold = original.MovementThreshold;
    }

    /// <summary>
    /// Sets defaults for the optional settings only. Because this constructor lacks
    /// SetsRequiredMembers, callers must still set every required property in an object
    /// initializer, including Objects, even though it is assigned here.
    /// </summary>
    public ObjectDetectedTriggerConfig()
    {
        Objects = new ConfigList<string>();
        ZonesFromLastCamera = new ConfigList<string>();
        SelectedZone = string.Empty;
        MinimumSizeWidth = 0.1f;
        MinimumSizeHeight = 0.1f;
        MaximumSizeWidth = 0.8f;
        MaximumSizeHeight = 0.8f;
        MovingObjectsOnly = true;
        MovementThreshold = 0.1f;
    }

    /// <summary>
    /// The editor accepts whole numbers from 0 to 100 only.
    /// </summary>
    [DisplayName("Minimum Confidence")]
    [PluginParameter(Order = 3700)]
    [FloatParameter(0, 100, OnlyIntegers = true, ArrowAlwaysVisible = true)]
    public required float MinimumConfidence { get; set; }

    [DisplayName("Model ID")]
    [PluginParameter(Order = 3600)]
    public required string ModelId { get; set; }

    [DisplayName("Objects to Detect")]
    [DataType("ModelObjects")]
    [PluginParameter(Order = 3500)]
    public required ConfigList<string> Objects { get; set; }

    [DisplayName("Zone from Last Camera")]
    [PluginParameter(Order = 3400)]
    [DataType("CameraZone")]
    public ConfigList<string> ZonesFromLastCamera { get; set; }

    /// <summary>
    /// Bounded from 100 to 100000 milliseconds in the editor.
    /// </summary>
    [DisplayName("Minimum Activation Time")]
    [PluginParameter(Order = 3300)]
    [IntegerParameter(100, 100000, ArrowAlwaysVisible = true)]
    [UnitOfMeasurement("ms")]
    public required int MinimumActivationTime { get; set; }

    /// <summary>
    /// Starts measuring after a check finishes, so the real period is this value plus the
    /// processing time of one check. The arrows change the value by 100 and the large step by 1000.
    /// For example, 500 ms with a check that takes 300 ms gives about 800 ms between check starts.
    /// </summary>
    [DisplayName("Detection Interval")]
    [PluginParameter(Order = 3200)]
    [IntegerParameter(100, 100000, ArrowAlwaysVisible = true, Step = 100, LargeStep = 1000, ChangeValueByScrollWheel = true)]
    [UnitOfMeasurement("ms")]
    [Description(
        "The minimum time between detection checks, measured by the end of processing a each detection check (which can include network " +
        "communication with cameras and AI detector, image processing etc.) to the start of the next detection check.")]
    public required int DetectionInterval { get; set; }

    [DisplayName("Invert output signal")]
    [PluginParameter(Order = 3100)]
    public required bool InvertOutput { get; set; }

    [DataType("ZoneName")]
    [PluginParameter(Order = 3000)]
    public string SelectedZone { get; set; }

    /// <summary>
    /// This flag switches on the MinimumSizeWidth and MinimumSizeHeight pair; MaximumSizeSpecified
    /// does the same for the maximum pair.
    /// </summary>
    [DisplayName("Minimum Size")]
    [PluginParameter(Order = 2900)]
    public bool MinimumSizeSpecified { get; set; }

    [DisplayName("Maximum Size")]
    [PluginParameter(Order = 2800)]
    public bool MaximumSizeSpecified { get; set; }

    /// <summary>
    /// By default the minimum size (0.1 by 0.1) is smaller than the maximum size (0.8 by 0.8).
    /// </summary>
    [DisplayName("Minimum Size Width")]
    [PluginParameter(Order = 2700)]
    [UnitOfMeasurement("%")]
    public float MinimumSizeWidth { get; set; }

    [DisplayName("Minimum Size Height")]
    [PluginParameter(Order = 2600)]
    [UnitOfMeasurement("%")]
    public float MinimumSizeHeight { get; set; }

    [DisplayName("Maximum Size Width")]
    [PluginParameter(Order = 2500)]
    [UnitOfMeasurement("%")]
    public float MaximumSizeWidth { get; set; }

    [DisplayName("Maximum Size Height")]
    [PluginParameter(Order = 2400)]
    [UnitOfMeasurement("%")]
    public float MaximumSizeHeight { get; set; }

    [DisplayName("Moving objects only (based on bouding box size)")]
    [PluginParameter(Order = 2300)]
    public bool MovingObjectsOnly { get; set; }

    /// <summary>
    /// Shown in the editor only while MovingObjectsOnly is set, and limited to whole numbers from 0
    /// to 100 with a step of 1.
    /// </summary>
    [ConditionVisible("MovingObjectsOnly")]
    [DisplayName("Movement threshold")]
    [PluginParameter(Order = 2200)]
    [FloatParameter(0, 100, OnlyIntegers = true, Step = 1, ArrowAlwaysVisible = true)]
    [UnitOfMeasurement("%")]
    public float MovementThreshold { get; set; }
}
