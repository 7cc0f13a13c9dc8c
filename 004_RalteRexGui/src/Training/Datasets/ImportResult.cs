namespace RalteRex.Gui.Training.Datasets;

/// <summary>Outcome of a multi-file import: added, skipped as duplicates, skipped as invalid, plus warnings.</summary>
public sealed record ImportResult(
    int Added,
    int Duplicates,
    int Invalid,
    int Boxes,
    IReadOnlyList<string> Warnings);
