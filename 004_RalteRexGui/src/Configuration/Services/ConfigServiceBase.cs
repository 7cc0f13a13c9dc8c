/*
 * Generic base for a JSON config file. It loads the file through an atomic file helper, normalises
 * what it reads, and keeps the result in memory. Initalize must run before Config is used. Update
 * changes the in-memory config under a lock, marks it dirty and raises ConfigUpdated. Changes
 * reach disk in one of two ways. With auto-save, a background loop writes the config about once a
 * second while it is dirty. Without it, the caller uses Save. A missing or unreadable file is
 * replaced in memory by a normalised default.
 */
using System.Diagnostics;
using System.Text.Json;
using RalteRex.Common.Helpers;
using NLog;

namespace RalteRex.Gui.Configuration.Services;

public abstract class ConfigServiceBase<TConfig> where TConfig : class
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Stays null until Initalize or Clear runs; the Config getter throws while it is null.
    /// </summary>
    protected TConfig? _config;
    private readonly bool _autoSave;
    protected JsonSerializerOptions _serializerOptions;

    private CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Set by Update and by a failed background save. The background loop reads it and resets it
    /// under _configLock.
    /// </summary>
    private bool _isDirty;
    private readonly object _configLock = new();

    public event EventHandler<TConfig>? ConfigUpdated;

    public ConfigServiceBase(bool autoSave)
    {
        _autoSave = autoSave;
    }

    /// <summary>
    /// Gets actual config
    /// </summary>
    public TConfig Config
    {
        // Throws if accessed before initialisation, which makes the required call order visible at
        // once.
        get
        {
            if (_config == null)
            {
                throw new InvalidOperationException("Config not initialized");
            }

            return _config;
        }
    }

    public virtual void Initalize()
    {
        _logger.Info("Initializing config ({0})...", ConfigFileName);

        _serializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        _config = Load();

        if (_autoSave)
        {
            // The loop is started without being awaited; its errors are logged inside it and do
            // not reach the caller.
            _ = Task.Run(() => SaveSettingsThread(_cancellationTokenSource.Token));
        }

        _logger.Info("Initializing config ({0}) [done]...", ConfigFileName);
    }

    /// <summary>
    /// Updates config and optionally saves automatically
    /// </summary>
    public void Update(Action<TConfig> updateAction)
    {
        // The action runs inside the lock, so a background save can't read and clear the dirty
        // flag while the change is half done.
        lock (_configLock)
        {
            var config = Config;
            updateAction(config);
            _isDirty = true;
            _config = config;
        }

        // Raised outside the lock, so a handler can call Update again without deadlocking.
        ConfigUpdated?.Invoke(this, Config);
    }

    /// <summary>
    /// The config is marked dirty and the event is raised only when the action returns true.
    /// </summary>
    public void Update(Func<TConfig, bool> updateAction)
    {
        var hasChanged = false;

        lock (_configLock)
        {
            var config = Config;
            if (updateAction(config))
            {
                _isDirty = true;
                _config = config;
                hasChanged = true;
            }
        }

        if (hasChanged)
        {
            ConfigUpdated?.Invoke(this, Config);
        }
    }

    public void Save(TConfig config)
    {
        // Explicit saves are refused when auto-save is on, leaving disk writes to the background
        // loop alone.
        if (_autoSave)
        {
            throw new InvalidOperationException("Cannot call Save when autoSave is enabled");
        }

        // The in-memory config is replaced, and the event raised, only if the write succeeded.
        if (SaveInternal(config))
        {
            _config = config;
            ConfigUpdated?.Invoke(this, Config);
        }
    }

    /// <summary>
    /// Saves config internally using <see cref="AtomicFile"/> utility
    /// </summary>
    private bool SaveInternal(TConfig config)
    {
        string configFilePath = GetConfigFilePath();
        try
        {
            EnsureConfigDirCreated();
            var stopwatch = Stopwatch.StartNew();

            _logger.Debug("Saving config to {0}", configFilePath);

            var json = JsonSerializer.Serialize(config, _serializerOptions);

            AtomicFile.WriteAllText(configFilePath, json);

            _logger.Debug("Saving config to {0} took {1} ms", configFilePath, stopwatch.ElapsedMilliseconds);

            return true;
        }
        catch (Exception ex)
        {
            // The error is logged and reported as false instead of thrown; the auto-save loop uses
            // that result to retry.
            _logger.Error(ex, "Failed to write config " + configFilePath);
        }

        return false;
    }

    /// <summary>
    /// Deletes the file, ignoring any failure, and resets memory to a normalised default. It raises
    /// no ConfigUpdated event and leaves the dirty flag as it was.
    /// </summary>
    public void Clear()
    {
        try
        {
            var configFilePath = GetConfigFilePath();
            if (File.Exists(configFilePath))
            {
                File.Delete(configFilePath);
            }
        }
        catch
        {
            // ignored
        }

        _config = CreateDefault();
    }

    private string GetConfigDir() => EnvHelper.GetConfigPath();

    private string GetConfigFilePath() => Path.Combine(GetConfigDir(), ConfigFileName);
    protected abstract string ConfigFileName { get; }

    protected abstract void EnsureConfigIsCorrect(TConfig config);

    protected TConfig Load()
    {
        // The callback deserialises the JSON and normalises the result. A null result from
        // deserialisation, or null from the helper, falls through to the default below.
        var config = AtomicFile.Load<TConfig>(GetConfigFilePath(), json =>
        {
            var config = JsonSerializer.Deserialize<TConfig>(json, _serializerOptions);
            if (config != null)
            {
                EnsureConfigIsCorrect(config);
            }

            return config;
        });

        config ??= CreateDefault();

        return config;
    }

    private void EnsureConfigDirCreated()
    {
        var configDir = GetConfigDir();
        if (!Directory.Exists(configDir))
        {
            Directory.CreateDirectory(configDir);
        }
    }

    /// <summary>
    /// Defaults get the same normalisation as loaded files, so every config in use has passed
    /// EnsureConfigIsCorrect.
    /// </summary>
    private TConfig CreateDefault()
    {
        var defaultConfig = GetDefaultConfig();
        EnsureConfigIsCorrect(defaultConfig);
        return defaultConfig;
    }

    protected abstract TConfig GetDefaultConfig();

    /// <summary>
    /// Each second it takes the dirty flag and clears it under the lock, then saves outside the
    /// lock. A failed save sets the flag again, so the next tick retries.
    /// </summary>
    private async Task SaveSettingsThread(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // When the token is cancelled, the delay throws OperationCanceledException, which
                // ends the loop quietly.
                await Task.Delay(1000, token);
                var isDirty = false;
                lock (_configLock)
                {
                    isDirty = _isDirty;
                    _isDirty = false;
                }

                if (isDirty)
                {
                    if (!SaveInternal(Config))
                    {
                        lock (_configLock)
                        {
                            _isDirty = true;
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            //ignore
        }
        catch (Exception e)
        {
            _logger.Error(e, "Exception in AutomaticConfigSaveService");
        }
    }
}
