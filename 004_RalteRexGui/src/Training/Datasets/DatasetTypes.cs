using System.Text.Json.Serialization;

namespace RalteRex.Gui.Training.Datasets;

/// <summary>
/// How far an image/box has gone through the prefill/review flow.
/// Index values are pinned down explicitly: it is serialized as its name
/// and must keep parsing ever after. Only ever append new values at the end.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReviewState>))]
public enum ReviewState
{
    /// <summary>No label at all yet.</summary>
    Unlabelled = 0,

    /// <summary>Label produced by the model, not yet seen by a human.</summary>
    Prefilled = 1,

    /// <summary>A human has looked at it and either kept or corrected it.</summary>
    Reviewed = 2
}

/// <summary>Result of adding an image to a dataset.</summary>
public enum AddImageStatus
{
    /// <summary>
    /// Only Added means the dataset changed.
    /// </summary>
    Added = 0,

    /// <summary>The image is already present.</summary>
    Duplicate = 1,

    /// <summary>File could not be decoded as an image.</summary>
    Invalid = 2
}

/// <summary>
/// The standard train/valid/test split, indices pinned down for
/// JSON so that it keeps parsing even after the enum grows.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DatasetSplit>))]
public enum DatasetSplit
{
    /// <summary>
    /// Names are what JSON stores, so renaming a member breaks existing datasets.
    /// </summary>
    Train = 0,
    Valid = 1,
    Test = 2
}
