using System.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using RalteRex.Gui.Training.Datasets;

namespace RalteRex.Gui.Training.ViewModels;

/// <summary>
/// An annotation as the editing surface sees it: pixel coordinates in the image frame (origin top-left), so
/// dragging needs no coordinate conversion and the save path hands the numbers straight to an
/// <see cref="AnnotationDto"/>.
/// </summary>
public sealed class EditableBox
{
    /// <summary>
    /// The 0-based class id.
    /// </summary>
    public int ClassId { get; set; }

    /// <summary>
    /// The left edge, in image pixels.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// The top edge, in image pixels.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// The width, in image pixels.
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// The height, in image pixels.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// The confidence — set only for model predictions, null for human annotations.
    /// </summary>
    public double? Confidence { get; set; }

    /// <summary>
    /// Builds a row from the wire shape.
    /// </summary>
    /// <param name="a">The annotation.</param>
    /// <returns>The row.</returns>
    public static EditableBox From(AnnotationDto a) => new()
    {
        ClassId = a.ClassId, X = a.X, Y = a.Y, Width = a.Width, Height = a.Height, Confidence = a.Confidence,
    };

    /// <summary>
    /// The wire shape of this row.
    /// </summary>
    /// <returns>The DTO.</returns>
    public AnnotationDto ToDto() => new()
    {
        ClassId = ClassId, X = (float)X, Y = (float)Y, Width = (float)Width, Height = (float)Height, Confidence = Confidence,
    };

    /// <summary>
    /// A shallow copy (for undo snapshots).
    /// </summary>
    /// <returns>An independent row with the same values.</returns>
    public EditableBox Clone() => (EditableBox)MemberwiseClone();
}
