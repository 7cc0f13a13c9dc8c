using System.Collections.Generic;

namespace RalteRex.Gui.Training.Datasets;

/// <summary>
/// The outcome of bringing images into a dataset.
/// </summary>
/// <remarks>
/// "Duplicate" and "near-duplicate" are deliberately different numbers: near-duplicates are still
/// added, duplicates are not.
/// </remarks>
public sealed record IntakeSummary(int Added, int Duplicates, int Invalid, int NearDuplicates)
{
    public static readonly IntakeSummary Empty = new(0, 0, 0, 0);

    public IntakeSummary Plus(AddImageResult r) => r.Status switch
    {
        AddImageStatus.Added => this with { Added = Added + 1, NearDuplicates = NearDuplicates + (r.NearDuplicateOf != null ? 1 : 0) },
        AddImageStatus.Duplicate => this with { Duplicates = Duplicates + 1 },
        _ => this with { Invalid = Invalid + 1 },
    };

    public override string ToString()
    {
        var parts = new List<string> { $"{Added} added" };
        if (NearDuplicates > 0)
            parts.Add($"{NearDuplicates} look like images already in the dataset");
        if (Duplicates > 0)
            parts.Add($"{Duplicates} already present");
        if (Invalid > 0)
            parts.Add($"{Invalid} not readable");
        return string.Join(", ", parts);
    }
}
