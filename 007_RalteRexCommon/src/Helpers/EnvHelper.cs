using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;

namespace RalteRex.Common.Helpers;

public static class EnvHelper
{
    private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

    public static string GetRootPath()
    {
        // Every other path in this class is built under this root: a fixed folder on Windows;
        // elsewhere RALTEREX_ROOT, or a folder in the user's home.
        if (OperatingSystem.IsWindows())
            return @"C:\RalteRex";
        return Environment.GetEnvironmentVariable("RALTEREX_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ralterex");
    }

    public static string GetTempPath()
    {
        return Path.Combine(GetRootPath(), "tmp");
    }

    public static string GetDvrPath()
    {
        return Path.Combine(GetRootPath(), "dvr");
    }

    public static string GetConfigPath()
    {
        return Path.Combine(GetRootPath(), "config");
    }

    /// <summary>
    /// Root directory for saved recordings. Created on first read so that the File
    /// Explorer button on the Recordings page works even before the first clip is saved.
    /// </summary>
    public static string GetRecordingsPath()
    {
        var path = Path.Combine(GetRootPath(), "recordings");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string GetPhotosPath()
    {
        var path = Path.Combine(GetRootPath(), "photos");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Root directory for motion snapshots. Created on first read so that the File
    /// Explorer button works before the first snapshot is saved.
    /// </summary>
    public static string GetSnapshotsPath()
    {
        var path = Path.Combine(GetRootPath(), "snapshots");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Replaces characters that are illegal in a file name with "_", so a user-chosen
    /// camera name can be used directly in a path. Example on Windows:
    ///
    /// Input: "config <Man/Test> #12 28"
    ///
    /// Output: "config _Man_Test_ #12 28"
    /// </summary>
    public static string SanitizeFileName( string name )
    {
        // Each invalid character becomes one underscore, e.g. "a/b:c" becomes "a_b_c" on Windows.
        return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
    }

    /// <summary>
    /// The application's log directory.
    /// </summary>
    public static string GetLogsDirectory()
    {
        return Path.Combine(GetRootPath(), "logs");
    }

    public static string GetModelsPath()
    {
        return Path.Combine(GetRootPath(), "models");
    }

    /// <summary>
    /// Removes all entries from this process's %PATH% environment variable that contain the
    /// specified substring.
    /// </summary>
    public static void RemovePathsContaining( string pathToRemove )
    {
        var currentPathValue = Environment.GetEnvironmentVariable("PATH");
        if (currentPathValue != null)
        {
            var pathList = currentPathValue.Split(Path.PathSeparator).ToList();
            // Substring match with ordinal, case-sensitive comparison, so every entry containing
            // the text is removed, not only exact matches.
            pathList.RemoveAll(p => p.Contains(pathToRemove));

            var newPathValue = string.Join(Path.PathSeparator, pathList);
            Environment.SetEnvironmentVariable("PATH", newPathValue);
        }
    }

    /// <summary>
    /// Returns the first top-level subdirectory of <paramref name="baseDirectory"/> whose
    /// name starts with <paramref name="prefix"/> (case-insensitive), or an empty string
    /// if there is none (including when the base directory itself has no subdirectories).
    /// </summary>
    public static string GetDirectoryStartingWith( string prefix, string baseDirectory = "" )
    {
        // An empty base directory means the application's own folder.
        if (string.IsNullOrEmpty(baseDirectory))
            baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        var directories = Directory.GetDirectories(baseDirectory);
        if (directories.Length == 0)
            return string.Empty;

        // The first match in the order the file system returns them; no sorting is applied.
        return directories.FirstOrDefault(d =>
            Path.GetFileName(d).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// Returns the full path of <paramref name="exeFileName"/> (e.g. "ffmpeg.exe") in the
    /// first directory on %PATH% that contains it, or null if not found. Does not
    /// invoke anything.
    /// </summary>
    public static string? FindOnPath( string exeFileName )
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            return null;

        // Programs carry no ".exe" outside Windows.
        if (!OperatingSystem.IsWindows() && exeFileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            exeFileName = exeFileName[..^4];

        // Empty entries such as those from ";;" are skipped, and each entry is trimmed before
        // combining.
        foreach (var folder in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(folder.Trim(), exeFileName);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch (ArgumentException)
            {
                // Malformed PATH entry; ignore and keep searching.
            }
        }

        return null;
    }

    /// <summary>
    /// Inserts each path (built by combining its directory-component list with
    /// <see cref="Path.Combine(string[])"/>) at the front of the current %PATH%, throwing
    /// if PATH is not set. Entries that combine to an empty path are skipped.
    ///
    /// For example: ["C:\Tools", "ffmpeg", "bin"] produces "C:\Tools\ffmpeg\bin".
    ///
    /// Only this process's environment variable is changed -- this process and any
    /// processes started afterwards from it. No effect on already
    /// running processes, other apps or the Windows registry.
    /// </summary>
    public static void InsertPaths( List<List<string>> toInsert )
    {
        var currentPathValue = Environment.GetEnvironmentVariable("PATH");
        if (currentPathValue == null)
            throw new InvalidOperationException("PATH environment variable is not set.");

        var pathList = currentPathValue.Split(Path.PathSeparator).ToList();

        foreach (var componentList in toInsert)
        {
            // Path.Combine discards earlier parts when a later part is rooted, so an absolute
            // component restarts the path.
            var newPath = Path.Combine(componentList.ToArray());
            if (string.IsNullOrWhiteSpace(newPath))
            {
                // An empty PATH entry is invalid -- skip it rather than add garbage.
                _logger.Warn("Not adding an empty entry to PATH (unresolved directory)");
                continue;
            }

            _logger.Info("Adding to PATH: {0}", newPath);
            // Each entry is inserted at index 0, so the last list in toInsert ends up first on
            // PATH.
            pathList.Insert(0, newPath);
        }

        var newPathValue = string.Join(Path.PathSeparator, pathList);
        Environment.SetEnvironmentVariable("PATH", newPathValue);
    }
}
