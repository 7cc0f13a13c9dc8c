/*
 * Reads and writes training host settings as JSON under the root path. Load falls back to defaults
 * when the file is missing, unreadable or deserializes to null, and logs read failures. Save
 * creates the folder and overwrites the file with indented JSON.
 */
using RalteRex.Common.Helpers;
using NLog;
using System.Text.Json;

namespace RalteRex.Gui.Training.Runs;

/// <summary>Training/inference host settings, persisted to <c>training/settings.json</c>.</summary>
public sealed class TrainingSettings
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    private static string FilePath =>
        Path.Combine(EnvHelper.GetRootPath(), "training", "settings.json");

    /// <summary>VRAM scoreboards/previews must not use, for NVR + display. MiB.</summary>
    public int NvrReserveMiB { get; set; } = 1024;

    public static TrainingSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null gives defaults. Properties missing from the
                // file keep their initializers, for example NvrReserveMiB stays 1024.
                return JsonSerializer.Deserialize<TrainingSettings>(File.ReadAllText(FilePath)) ?? new TrainingSettings();
            }
        }
        catch (Exception e)
        {
            _logger.Warn(e, "Could not read {0}", FilePath);
        }

        return new TrainingSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Nothing is caught here, so write errors reach the caller.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
