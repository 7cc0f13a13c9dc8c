using System.Text.Json;

namespace RalteRex.Common.Configuration;

/// <summary>
/// JSON settings stored as plain text in <c>plugins/{name}.json</c> and editable by hand.
/// Unknown keys are ignored, so removed settings disappear on the next save.
/// </summary>
public class PluginSettingsStore<T> where T : class, new()
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _path;
    private readonly object _lock = new();
    private T? _value;

    public PluginSettingsStore(string name)
    {
        // The file name is taken from name as given, so two stores built with the same name share
        // one file.
        _path = Path.Combine(Helpers.EnvHelper.GetConfigPath(), "plugins", name + ".json");
    }

    /// <summary>Raised on the thread that saved, after <see cref="Save"/> has replaced the value.</summary>
    public event EventHandler<T>? Changed;

    public T Value
    {
        get
        {
            // Loaded lazily on first read and cached; the lock keeps concurrent first reads from
            // loading twice.
            lock (_lock)
                return _value ??= Load();
        }
    }

    public void Save(T value)
    {
        lock (_lock)
        {
            try
            {
                // The plugins folder may not exist on first save; CreateDirectory does nothing if
                // it already does.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                Helpers.AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(value, SerializerOptions));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save plugin settings {0}", _path);
                // On a failed write the cached value and listeners keep the previous settings, so
                // memory never runs ahead of disk.
                return;
            }
            _value = value;
        }
        // Invoked outside the lock so a handler that reads Value or saves again cannot block other
        // threads on this store.
        Changed?.Invoke(this, value);
    }

    /// <summary>
    /// A missing file or one that deserializes to null yields a fresh default instance.
    /// </summary>
    private T Load() => Helpers.AtomicFile.Load(_path, json => JsonSerializer.Deserialize<T>(json, SerializerOptions)) ?? new T();
}
