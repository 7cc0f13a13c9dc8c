/*
 * View-model wrappers that turn dataset records into bindable rows for the training screens.
 * Dataset list entries show a review summary, class rows carry a parsed colour, a digit hotkey and
 * a rename callback, and image tiles map review state to a label and colour and load thumbnails
 * off the UI thread. Small helpers supply labelled filter choices and class-mapping rows whose
 * target falls back to an ignore marker.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Gui.Training.Datasets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalteRex.Gui.Training.ViewModels;

public partial class DatasetListItemViewModel : ObservableObject
{
    public DatasetListItemViewModel(Dataset dataset)
    {
        Dataset = dataset;
        Refresh();
    }

    public Dataset Dataset { get; }
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;

    public void Refresh()
    {
        var images = Dataset.ImagesSnapshot();
        Name = Dataset.Name;
        // The snapshot is taken once so both counts come from the same list; for example 3
        // reviewed out of 5 images with 2 classes gives "3/5 reviewed · 2 classes".
        Summary = $"{images.Count(i => i.State == ReviewState.Reviewed)}/{images.Count} reviewed · {Dataset.Data.Classes.Count} classes";
    }
}

public partial class DatasetClassViewModel : ObservableObject
{
    private readonly Action<DatasetClassViewModel, string> _rename;

    public DatasetClassViewModel(
        DatasetClassDto cls,
        int index,
        Action<DatasetClassViewModel, string> rename)
    {
        Id = cls.Id;
        Index = index;
        _rename = rename;
        // Box and image counts start at zero until Update is called with real figures.
        Update(cls, 0, 0);
    }

    public int Id { get; }
    public int Index { get; }
    /// <summary>
    /// Only the first nine classes get a digit: index 0 gives "1", index 8 gives "9", index 9 and
    /// above get an empty string.
    /// </summary>
    public string Hotkey => Index < 9 ? (Index + 1).ToString() : string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private IBrush _brush = Brushes.Magenta;
    [ObservableProperty] private Color _color;
    [ObservableProperty] private int _boxCount;
    [ObservableProperty] private int _imageCount;
    [ObservableProperty] private string _editName = string.Empty;

    public void Update(DatasetClassDto cls, int boxes, int images)
    {
        Name = cls.Name;
        EditName = cls.Name;
        // An unparseable or missing colour string falls back to magenta, matching the default
        // brush, and the brush is rebuilt from whichever colour was kept.
        Color = Color.TryParse(cls.Color, out var parsed) ? parsed : Colors.Magenta;
        Brush = new ImmutableSolidColorBrush(Color);
        BoxCount = boxes;
        ImageCount = images;
    }

    public void CommitRename()
    {
        // Only the trimmed edit is compared, so "cat " against "cat" does not fire, but the
        // callback receives EditName untrimmed.
        if (!string.Equals(EditName.Trim(), Name, StringComparison.Ordinal))
            _rename(this, EditName);
    }

    public override string ToString() => Name;
}

public partial class DatasetImageItemViewModel : ObservableObject, IDisposable
{
    private readonly Dataset _dataset;
    private readonly DatasetRepository _repository;
    private bool _loading;
    private bool _disposed;

    public DatasetImageItemViewModel(
        Dataset dataset,
        DatasetRepository repository,
        DatasetImageDto image)
    {
        _dataset = dataset;
        _repository = repository;
        Image = image;
        Refresh();
    }

    public DatasetImageDto Image { get; }
    public string Id => Image.Id;
    [ObservableProperty] private Bitmap? _thumbnail;
    [ObservableProperty] private int _boxCount;
    [ObservableProperty] private ReviewState _state;
    [ObservableProperty] private DatasetSplit _split;
    [ObservableProperty] private string _stateText = string.Empty;
    [ObservableProperty] private IBrush _stateBrush = Brushes.Gray;

    public string Tooltip =>
        $"{Image.Width}x{Image.Height} · {Image.Source.Kind}" +
        (Image.Source.CameraName is { } camera ? " · " + camera : string.Empty) +
        (Image.Source.Path is { } path ? "\n" + path : string.Empty);

    public void Refresh()
    {
        BoxCount = Image.Annotations.Count;
        State = Image.State;
        Split = Image.Split;
        (StateText, StateBrush) = Image.State switch
        {
            ReviewState.Prefilled => (
                "prefilled",
                (IBrush)new ImmutableSolidColorBrush(Color.Parse("#EF6C00"))),
            ReviewState.Reviewed => (
                Image.Annotations.Count == 0 ? "negative" : "reviewed",
                (IBrush)new ImmutableSolidColorBrush(Color.Parse("#2E7D32"))),
            _ => (
                "unlabelled",
                (IBrush)new ImmutableSolidColorBrush(Color.Parse("#616161")))
        };
    }

    public void EnsureThumbnail()
    {
        // Skips the load when a thumbnail is already present, one is in flight, or the item has
        // been disposed.
        if (Thumbnail is not null || _loading || _disposed) return;
        _loading = true;
        _ = Task.Run(() =>
        {
            try
            {
                // The repository call runs on a worker thread; a false result ends the load and
                // leaves Thumbnail null.
                if (!_repository.EnsureThumbnail(_dataset, Image)) return;
                using var stream = File.OpenRead(_dataset.ThumbPath(Image));
                var bitmap = new Bitmap(stream);
                // Thumbnail is a bound property, so it is set on the UI thread. If the item was
                // disposed in the meantime, the new bitmap is released instead of assigned.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (_disposed)
                    {
                        bitmap.Dispose();
                        return;
                    }
                    Thumbnail = bitmap;
                });
            }
            catch
            {
                // Missing or unreadable thumbnail keeps the stable placeholder.
            }
            finally
            {
                // The flag is cleared on every exit, including failures, so a later call can try
                // again.
                _loading = false;
            }
        });
    }

    public void Dispose()
    {
        // The flag is set before clearing the thumbnail so that a posted load still pending sees
        // it and disposes its own bitmap.
        _disposed = true;
        Thumbnail?.Dispose();
        Thumbnail = null;
    }
}

public sealed record FilterOption<T>(string Label, T Value)
{
    /// <summary>
    /// ToString yields only the label, so a control that shows items by their text displays the
    /// label rather than the record.
    /// </summary>
    public override string ToString() => Label;
}

public partial class ClassMappingRowViewModel : ObservableObject
{
    public const string Drop = "(ignore)";
    private string _target;

    public ClassMappingRowViewModel(
        string label,
        IReadOnlyList<string> targets,
        string target)
    {
        Label = label;
        Targets = targets;
        _target = target;
    }

    public string Label { get; }
    public IReadOnlyList<string> Targets { get; }

    public string Target
    {
        get => _target;
        // Assigning null stores the Drop marker, so Target is never null after a set.
        set => SetProperty(ref _target, value ?? Drop);
    }
}
