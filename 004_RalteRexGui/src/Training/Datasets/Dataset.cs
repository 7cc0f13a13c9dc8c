using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NLog;

namespace RalteRex.Gui.Training.Datasets;

/// <summary>
/// A dataset on disk: <c>&lt;directory&gt;/</c> holding
/// <c>dataset.json</c> (<see cref="DatasetDto"/>), <c>images/</c> and <c>thumbs/</c>.
/// <para>
/// All mutation goes through this class so nothing else has to know how the JSON is laid out, and
/// every mutation raises <see cref="Changed"/>. Hold <see cref="SyncRoot"/> around multi-step
/// reads and do not cache what comes back.
/// </para>
/// </summary>
public sealed class Dataset
{
    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>How long to let mutations pile up before writing.</summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static readonly string[] Palette =
    [
        "#FF4081", "#00E676", "#2979FF", "#FFEA00", "#FF9100", "#D500F9",
        "#00E5FF", "#76FF03", "#FF1744", "#F50057", "#1DE9B6", "#FFC400",
    ];

    private readonly System.Threading.Timer _saveTimer;
    private bool _savePending;

    /// <summary>Everything that reads or writes <see cref="Data"/> holds this.</summary>
    public object SyncRoot { get; } = new();

    public Dataset(string directory, DatasetDto data)
    {
        DirectoryPath = directory;
        Data = data;
        _saveTimer = new System.Threading.Timer(_ => Flush(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    public string DirectoryPath { get; }
    public string ImagesPath => Path.Combine(DirectoryPath, "images");
    public string ThumbsPath => Path.Combine(DirectoryPath, "thumbs");
    public string FilePath => Path.Combine(DirectoryPath, "dataset.json");

    public DatasetDto Data { get; }

    public string Id => Data.Id;
    public string Name => Data.Name;

    public event EventHandler Changed;

    public string ImagePath(DatasetImageDto image) => Path.Combine(ImagesPath, image.FileName);
    public string ThumbPath(DatasetImageDto image) => Path.Combine(ThumbsPath, image.Id + ".jpg");

    public DatasetClassDto FindClass(int id) => Data.Classes.FirstOrDefault(c => c.Id == id);

    /// <summary>Case-insensitive name lookup.</summary>
    public DatasetClassDto FindClass(string name) =>
        Data.Classes.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public DatasetImageDto FindImage(string id)
    {
        lock (SyncRoot)
        {
            return Data.Images.FirstOrDefault(i => i.Id == id);
        }
    }

    /// <summary>A copy of the image list that can be worked through while the list keeps changing.</summary>
    public List<DatasetImageDto> ImagesSnapshot()
    {
        lock (SyncRoot)
        {
            return Data.Images.ToList();
        }
    }

    // ----- classes ----------------------------------------------------------------------------

    public DatasetClassDto AddClass(string name)
    {
        name = name.Trim();
        if (name.Length == 0)
            throw new ArgumentException("A class needs a name.");

        lock (SyncRoot)
        {
            var existing = FindClass(name);
            if (existing != null)
                return existing;

            var dto = new DatasetClassDto
            {
                Id = Data.NextClassId++,
                Name = name,
                Color = Palette[Data.Classes.Count % Palette.Length],
            };
            Data.Classes.Add(dto);
            Touch();
            return dto;
        }
    }

    public void RenameClass(int id, string newName)
    {
        newName = newName.Trim();
        lock (SyncRoot)
        {
            var dto = FindClass(id) ?? throw new ArgumentException("No such class.");
            if (newName.Length == 0 || FindClass(newName) is { } other && other.Id != id)
                throw new ArgumentException($"A class named '{newName}' already exists.");

            dto.Name = newName;
            Touch();
        }
    }

    public void SetClassColor(int id, string color)
    {
        lock (SyncRoot)
        {
            if (FindClass(id) is { } c)
            {
                c.Color = color;
                Touch();
            }
        }
    }

    /// <summary>Folds one class into another: every box using it is repointed at the survivor and the
    /// emptied class is removed.</summary>
    public void MergeClass(int fromId, int intoId)
    {
        if (fromId == intoId)
            return;
        lock (SyncRoot)
        {
            foreach (var a in Data.Images.SelectMany(i => i.Annotations).Where(a => a.ClassId == fromId))
                a.ClassId = intoId;
            Data.Classes.RemoveAll(c => c.Id == fromId);
            Touch();
        }
    }

    public void DeleteClass(int id)
    {
        lock (SyncRoot)
        {
            foreach (var image in Data.Images)
                image.Annotations.RemoveAll(a => a.ClassId == id);
            Data.Classes.RemoveAll(c => c.Id == id);
            Touch();
        }
    }

    // ----- images -----------------------------------------------------------------------------

    /// <summary>Adds an image record whose file already exists under <see cref="ImagesPath"/>.</summary>
    internal void AddImageRecord(DatasetImageDto image)
    {
        lock (SyncRoot)
        {
            Data.Images.Add(image);
            Touch();
        }
    }

    public void DeleteImages(IEnumerable<string> ids)
    {
        var set = ids.ToHashSet();
        List<DatasetImageDto> removed;
        lock (SyncRoot)
        {
            removed = [.. Data.Images.Where(i => set.Contains(i.Id))];
            Data.Images.RemoveAll(i => set.Contains(i.Id));
            Touch();
        }

        foreach (var image in removed)
        {
            TryDelete(ImagePath(image));
            TryDelete(ThumbPath(image));
        }
    }

    public void SetAnnotations(string imageId, IReadOnlyList<AnnotationDto> boxes, ReviewState state)
    {
        lock (SyncRoot)
        {
            var image = FindImage(imageId);
            if (image == null)
                return;
            image.Annotations = [.. boxes.Select(b => b.Clone())];
            // A human has looked at it: the model's confidence is no longer the whole story.
            if (state == ReviewState.Reviewed)
                foreach (var a in image.Annotations)
                    a.Confidence = null;
            image.State = state;
            Touch();
        }
    }

    public void SetState(IEnumerable<string> imageIds, ReviewState state)
    {
        var set = imageIds.ToHashSet();
        lock (SyncRoot)
        {
            foreach (var image in Data.Images.Where(i => set.Contains(i.Id)))
            {
                image.State = state;
                if (state == ReviewState.Reviewed)
                    image.Annotations.ForEach(a => a.Confidence = null);
            }
            Touch();
        }
    }

    public void SetSplit(IEnumerable<string> imageIds, DatasetSplit split)
    {
        var set = imageIds.ToHashSet();
        lock (SyncRoot)
        {
            foreach (var image in Data.Images.Where(i => set.Contains(i.Id)))
                image.Split = split;
            Touch();
        }
    }

    /// <summary>Recomputes every image's split from its id and the current ratios. Safe to call
    /// repeatedly — the point of hash-based assignment is that it changes nothing else.</summary>
    public void Resplit(SplitRatiosDto ratios)
    {
        lock (SyncRoot)
        {
            Data.SplitRatios = ratios;
            foreach (var image in Data.Images)
                image.Split = SplitFor(image.Id, ratios);
            Touch();
        }
    }

    public void SetClassMapping(string sourceModel, Dictionary<string, string> mapping)
    {
        lock (SyncRoot)
        {
            Data.ClassMappings[sourceModel] = new Dictionary<string, string>(mapping, StringComparer.OrdinalIgnoreCase);
            Touch();
        }
    }

    public void SetDefaultAutoLabelModel(string modelName)
    {
        lock (SyncRoot)
        {
            Data.DefaultAutoLabelModel = modelName;
            Touch();
        }
    }

    public void Rename(string name)
    {
        name = name.Trim();
        if (name.Length == 0)
            return;
        lock (SyncRoot)
        {
            Data.Name = name;
            Touch();
        }
    }

    /// <summary>Translates a label produced by a model into one of our classes. A mapping to
    /// <c>null</c> means the label is dropped; an unmapped label is looked up by name.</summary>
    public DatasetClassDto MapLabel(string sourceModel, string label)
    {
        if (Data.ClassMappings.TryGetValue(sourceModel, out var mapping) && mapping.TryGetValue(label, out var target))
            return target != null ? FindClass(target) : null;
        return FindClass(label);
    }

    // ----- splitting --------------------------------------------------------------------------

    /// <summary>Splits by hash, not at random.</summary>
    /// <remarks>
    /// The first 8 hex chars of the id decide the bucket, so an image always lands in the same
    /// split for the same ratios.
    /// </remarks>
    public static DatasetSplit SplitFor(string imageId, SplitRatiosDto ratios)
    {
        var bucket = uint.Parse(imageId.AsSpan(0, 8), System.Globalization.NumberStyles.HexNumber) / (double)uint.MaxValue;
        var total = ratios.Train + ratios.Valid + ratios.Test;
        if (total <= 0)
            return DatasetSplit.Train;

        var trainEnd = ratios.Train / total;
        var validEnd = trainEnd + ratios.Valid / total;
        return bucket < trainEnd ? DatasetSplit.Train
             : bucket < validEnd ? DatasetSplit.Valid
             : DatasetSplit.Test;
    }

    /// <summary>Marks the JSON stale and (re)starts the save timer. Never blocks on I/O so callers
    /// can hold the lock they mutated under.</summary>
    private void Touch()
    {
        _savePending = true;
        _saveTimer.Change(SaveDelay, System.Threading.Timeout.InfiniteTimeSpan);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Flush()
    {
        string json;
        lock (SyncRoot)
        {
            if (!_savePending)
                return;
            _savePending = false;
            json = JsonSerializer.Serialize(Data, JsonOptions);
        }

        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to save dataset {0}", Name);
            lock (SyncRoot)
            {
                _savePending = true;
            }
        }
    }

    /// <summary>Stops the save timer and discards any pending save.</summary>
    internal void StopSaving()
    {
        _saveTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        lock (SyncRoot)
        {
            _savePending = false;
        }
    }

    /// <summary>A deep copy of the current state, for background work so it neither blocks
    /// the GUI thread nor races edits.</summary>
    public DatasetDto Snapshot()
    {
        lock (SyncRoot)
        {
            return JsonSerializer.Deserialize<DatasetDto>(JsonSerializer.Serialize(Data, JsonOptions), JsonOptions);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { _logger.Warn(ex, "Could not delete {0}", path); }
    }
}
