using System.Security.Cryptography;
using System.Text.Json;
using RalteRex.Common.Helpers;
using NLog;
using SkiaSharp;

namespace RalteRex.Gui.Training.Datasets;

/// <summary>
/// Every dataset under the root's <c>datasets</c> folder, and the only thing that may create, delete or
/// enumerate them.
/// </summary>
public sealed class DatasetRepository
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private readonly object _lock = new();
    private List<Dataset>? _datasets;

    public string RootPath { get; } = Path.Combine(EnvHelper.GetRootPath(), "datasets");

    public event System.EventHandler? ListChanged;

    public IReadOnlyList<Dataset> Datasets
    {
        get
        {
            lock (_lock)
            {
                _datasets ??= LoadAll();
                // A copy is returned so callers can enumerate while Create or Delete changes the
                // list under the lock.
                return _datasets.ToList();
            }
        }
    }

    public Dataset? Find(string id) => Datasets.FirstOrDefault(d => d.Id == id);

    public Dataset Create(string name, IEnumerable<string>? classNames = null)
    {
        name = name.Trim();
        if (name.Length == 0) throw new System.ArgumentException("A dataset needs a name.");

        var id = MakeId(name);
        var data = new DatasetDto { Id = id, Name = name, CreatedUtc = System.DateTime.UtcNow };
        var dataset = new Dataset(Path.Combine(RootPath, id), data);

        Directory.CreateDirectory(dataset.ImagesPath);
        Directory.CreateDirectory(dataset.ThumbsPath);

        foreach (var c in classNames ?? [])
        {
            if (!string.IsNullOrWhiteSpace(c)) dataset.AddClass(c);
        }

        dataset.Rename(name);
        dataset.Flush();

        lock (_lock)
        {
            _datasets ??= LoadAll();
            _datasets.Add(dataset);
        }
        ListChanged?.Invoke(this, System.EventArgs.Empty);
        return dataset;
    }

    public void Delete(Dataset dataset)
    {
        // Saving is stopped first so a pending flush cannot write into the folder while it is
        // deleted.
        dataset.StopSaving();
        lock (_lock) _datasets?.Remove(dataset);
        try
        {
            // A delete that fails is logged and the dataset still leaves the list; its folder may
            // then reappear on the next load.
            Directory.Delete(dataset.DirectoryPath, recursive: true);
        }
        catch (System.Exception e)
        {
            _logger.Error(e, "Could not delete dataset folder {0}", dataset.DirectoryPath);
        }
        ListChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void NotifyRenamed() => ListChanged?.Invoke(this, System.EventArgs.Empty);

    public void FlushAll()
    {
        foreach (var d in Datasets) d.Flush();
    }

    // ---- images ----

    /// <summary>How close two frames' hashes may be before the second is reported as a near-duplicate.</summary>
    public const int NearDuplicateDistance = 4;

    public AddImageResult AddImage(
        Dataset dataset,
        byte[] bytes,
        ImageSourceDto source,
        IReadOnlyList<AnnotationDto>? annotations = null,
        ReviewState state = ReviewState.Unlabelled,
        DatasetSplit? split = null)
    {
        // The id is the first 16 hex digits of the SHA-256 of the bytes as given, so an exact byte
        // copy is refused before any decode work is done.
        var id = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant();
        if (dataset.FindImage(id) is { } existing)
        {
            return new AddImageResult(AddImageStatus.Duplicate, existing);
        }

        using var prepared = ImageCodec.Prepare(bytes);
        if (prepared == null)
        {
            return new AddImageResult(AddImageStatus.Invalid, null);
        }

        // A re-encode of a stored frame is content we already have.
        if (prepared.Bytes != bytes)
        {
            id = Convert.ToHexString(SHA256.HashData(prepared.Bytes))[..16].ToLowerInvariant();
            if (dataset.FindImage(id) is { } existingReencoded)
            {
                return new AddImageResult(AddImageStatus.Duplicate, existingReencoded);
            }
        }

        var hash = ImageCodec.DifferenceHash(prepared.Bitmap);

        var image = new DatasetImageDto
        {
            Id = id,
            FileName = id + prepared.Extension,
            Width = prepared.Width,
            Height = prepared.Height,
            State = state,
            Split = split ?? Dataset.SplitFor(id, dataset.Data.SplitRatios),
            Annotations = annotations?.Select(a => a.Clone()).ToList() ?? [],
            AddedUtc = System.DateTime.UtcNow,
            Source = source,
            PerceptualHash = hash,
        };

        Directory.CreateDirectory(dataset.ImagesPath);
        Directory.CreateDirectory(dataset.ThumbsPath);
        File.WriteAllBytes(dataset.ImagePath(image), prepared.Bytes);
        File.WriteAllBytes(dataset.ThumbPath(image), ImageCodec.MakeThumbnail(prepared.Bitmap));

        // The first stored frame within reach, looked up before the new record is added so it never
        // matches itself.
        DatasetImageDto? near;
        // The scan is linear over every stored image and returns the first match within the
        // distance, not the closest one.
        lock (dataset.SyncRoot)
        {
            near = dataset.Data.Images.FirstOrDefault(i =>
                ImageCodec.HammingDistance(i.PerceptualHash, hash) <= NearDuplicateDistance);
        }

        // The files are already written when the record is added, so nothing listed can point at a
        // missing file.
        dataset.AddImageRecord(image);
        // A near-duplicate is still added; it is only reported through NearDuplicateOf for the
        // caller to flag.
        return new AddImageResult(AddImageStatus.Added, image, near);
    }

    public AddImageResult AddImageFile(
        Dataset dataset,
        string path,
        ImageSourceDto? source = null,
        IReadOnlyList<AnnotationDto>? annotations = null,
        ReviewState state = ReviewState.Unlabelled,
        DatasetSplit? split = null)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (System.Exception e)
        {
            _logger.Warn(e, "Cannot read {0}", path);
            return new AddImageResult(AddImageStatus.Invalid, null);
        }

        return AddImage(dataset, bytes, source ?? new ImageSourceDto { Kind = "file", Path = path },
            annotations, state, split);
    }

    /// <summary>A window's frame, already RGBA, so no decode.</summary>
    public AddImageResult AddRgbaFrame(
        Dataset dataset,
        nint rgba,
        int width,
        int height,
        ImageSourceDto source,
        IReadOnlyList<AnnotationDto>? annotations = null,
        ReviewState state = ReviewState.Unlabelled)
    {
        using var bitmap = ImageCodec.FromRgba(rgba, width, height);
        var bytes = ImageCodec.Encode(bitmap, SKEncodedImageFormat.Jpeg, 95); // JPEG: these are frames, not screenshots
        return AddImage(dataset, bytes, source, annotations, state);
    }

    /// <summary>
    /// The one thing everything that puts a picture on screen calls for a dataset image: make sure its
    /// thumbnail exists, rebuilding it from the full-resolution file when it is missing. Lives here, not
    /// in the review page, because the captures page needs the exact same guarantee for its own
    /// thumbnail strip and would otherwise hand XAML a path that does not exist.
    /// </summary>
    public bool EnsureThumbnail(Dataset dataset, DatasetImageDto image)
    {
        var path = dataset.ThumbPath(image);
        if (System.IO.File.Exists(path)) return true;
        try
        {
            // Rebuilt from the full-resolution file; a missing or undecodable file yields false
            // rather than an exception.
            using var bitmap = SKBitmap.Decode(dataset.ImagePath(image));
            if (bitmap == null) return false;
            System.IO.File.WriteAllBytes(path, ImageCodec.MakeThumbnail(bitmap));
            return true;
        }
        catch (System.Exception e)
        {
            _logger.Warn(e, "Could not rebuild thumbnail for {0}", image.FileName);
            return false;
        }
    }

    // ---- persistence ----

    private List<Dataset> LoadAll()
    {
        var result = new List<Dataset>();
        if (!Directory.Exists(RootPath)) return result;

        foreach (var folder in Directory.GetDirectories(RootPath))
        {
            var jsonPath = Path.Combine(folder, "dataset.json");
            // Folders without dataset.json are skipped, and one bad file is logged without
            // stopping the others from loading.
            if (!File.Exists(jsonPath)) continue;
            try
            {
                var data = JsonSerializer.Deserialize<DatasetDto>(File.ReadAllText(jsonPath), Dataset.JsonOptions);
                if (data != null) result.Add(new Dataset(folder, data));
            }
            catch (System.Exception e)
            {
                _logger.Error(e, "Could not load dataset {0}", jsonPath);
            }
        }
        return result.OrderBy(d => d.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Lower-case slug: "pirate-flag". Letters and digits only, dash between words.</summary>
    private string MakeId(string name)
    {
        // Every character that is not a letter or digit becomes a dash, so "Pirate Flag!" turns
        // into "pirate-flag" once the trailing dash is trimmed.
        var slug = new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray())
            .Trim('-');
        // A name made only of symbols would leave an empty slug, which would make the dataset
        // folder the root itself.
        if (slug.Length == 0) slug = "dataset";
        // Truncation happens before numbering, so a long slug can reach 40 characters plus the
        // "-n" suffix.
        if (slug.Length > 40) slug = slug[..40];

        // Collisions are numbered, not re-slugged — "pirate-flag-2" still reads as the name.
        var id = slug;
        var n = 2;
        // Only existing folders are checked, so two creates racing with the same name can pick the
        // same id.
        while (Directory.Exists(Path.Combine(RootPath, id)))
        {
            id = $"{slug}-{n}";
            n++;
        }
        return id;
    }
}
