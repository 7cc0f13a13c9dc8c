namespace RalteRex.Gui.Training.Datasets;

/// <summary>
/// Result of adding one frame to a dataset.
/// </summary>
public sealed record AddImageResult(
    AddImageStatus Status,
    DatasetImageDto? Image,
    DatasetImageDto? NearDuplicateOf = null);
