using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalteRex.Gui.Training.Datasets;

/// <summary>
/// The serialised dataset. Every image carries its own box list.
/// <para>
/// One <c>dataset.json</c> holds the whole thing and it is rewritten wholesale on every change.
/// </para>
/// </summary>
public sealed class DatasetDto
{
    public int Version { get; set; } = 1;

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; }

    /// <summary>Id for the next class created. Ids are never reused.</summary>
    public int NextClassId { get; set; }

    public List<DatasetClassDto> Classes { get; set; } = [];
    public List<DatasetImageDto> Images { get; set; } = [];
    public SplitRatiosDto SplitRatios { get; set; } = new();

    /// <summary>
    /// Where a model's own labels land in our vocabulary, keyed by the source model. A null value
    /// means "this model says it, but we do not train on it — drop the box".
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> ClassMappings { get; set; } = [];

    /// <summary>Model used for auto-labelling when none is chosen explicitly.</summary>
    public string DefaultAutoLabelModel { get; set; }
}

public sealed class DatasetClassDto
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>#RRGGBB, for overlays.</summary>
    public string Color { get; set; } = "#FF4081";
}

public sealed class AnnotationDto
{
    /// <summary><see cref="DatasetClassDto.Id"/>.</summary>
    public int ClassId { get; set; }

    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }

    /// <summary>Detection confidence when the box came from a model. <c>null</c> once a human has
    /// reviewed it.</summary>
    public double? Confidence { get; set; }

    public AnnotationDto Clone() => (AnnotationDto)MemberwiseClone();
}

public sealed class ImageSourceDto
{
    public string Kind { get; set; } = "file";

    /// <summary>Where the bytes came from, for the record.</summary>
    public string Path { get; set; }

    public string CameraName { get; set; }
    public Guid? CameraId { get; set; }

    public DateTime? CapturedAt { get; set; }

    /// <summary>Position within the source video, when imported from one.</summary>
    public double? ClipOffsetSeconds { get; set; }
}

public sealed class DatasetImageDto
{
    public string Id { get; set; } = string.Empty;

    /// <summary>Relative to the dataset's <c>images/</c> directory.</summary>
    public string FileName { get; set; } = string.Empty;

    public int Width { get; set; }
    public int Height { get; set; }

    public ReviewState State { get; set; }

    public DatasetSplit Split { get; set; }

    public List<AnnotationDto> Annotations { get; set; } = [];
    public ImageSourceDto Source { get; set; } = new();

    public DateTime AddedUtc { get; set; }

    public ulong PerceptualHash { get; set; }
}

public sealed class SplitRatiosDto
{
    /// <summary>Fractions; need not sum to exactly 1.</summary>
    public double Train { get; set; } = 0.8;
    public double Valid { get; set; } = 0.15;
    public double Test { get; set; } = 0.05;
}
