using System;
using System.IO;
using System.Text;
using NLog;

namespace RalteRex.Common.Helpers;

/// <summary>
/// Crash-safe single-document JSON storage for user settings and scene/metadata files.
///
/// A plain <see cref="File.WriteAllText(string, string)"/> truncates the file and then writes in chunks;
/// a power loss or process kill in that window destroys the previous good copy, and the
/// next launch silently starts from defaults. Here every save goes through a temp file
/// that is fully written and flushed first, then an atomic swap (<see cref="File.Replace(string, string, string, bool)"/>
/// keeps the old file as <c>&lt;path&gt;.bak</c>; a first save just moves the temp into place).
/// A load that finds <c>&lt;path&gt;</c> missing, empty or unparsable falls back to the backup,
/// and an unusable original file is moved aside verbatim (<c>.corrupt-&lt;stamp&gt;</c>)
/// -- the user's layout is never destroyed in silence.
/// </summary>
public static class AtomicFile
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public static void WriteAllText( string path, string contents )
    {
        // A unique name per save keeps concurrent saves to one path from colliding on the temp
        // file.
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Write + flush the temp FIRST so even a crash inside the swap below leaves a
            // complete file somewhere (either the temp, or the .bak previous save).
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Written without a BOM, so the file holds only the UTF-8 bytes of the content.
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(contents);
                stream.Write(bytes);
                // flushToDisk asks the OS to push the data to the device before the swap, not just
                // to its cache.
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(path))
            {
                // The previous file becomes the .bak that Load falls back to.
                File.Replace(tempPath, path, GetBackupPath(path), ignoreMetadataErrors: true);
            }
            else
            {
                // First save to this name: File.Replace requires the destination to exist,
                // so use a plain (still atomic) move.
                File.Move(tempPath, path);
            }
        }
        catch
        {
            // A failed save removes its temp file and rethrows; the existing file and backup are
            // left as they were.
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Loads <paramref name="path"/> through <paramref name="parse"/>; if the file is
    /// missing, empty or unparsable, tries <c>&lt;path&gt;.bak</c>; if both fail, moves
    /// the unreadable file aside (so nothing is truncated or lost) and returns null --
    /// the caller then uses its defaults.
    /// </summary>
    public static T? Load<T>( string path, Func<string, T?> parse ) where T : class
    {
        // The primary file first, then the backup; the first value that parses and is not null
        // wins.
        foreach (var candidate in new[] { path, GetBackupPath(path) })
        {
            if (!File.Exists(candidate)) continue;

            try
            {
                var contents = File.ReadAllText(candidate);
                var value    = parse(contents);
                // The parser returning null counts as unreadable, the same as an exception.
                if (value is not null)
                {
                    if (candidate != path) _logger.Warn("{0} was unreadable, restored from {1}", path, candidate);
                    return value;
                }

                _logger.Error("{0} is empty", candidate);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to read {0}", candidate);
            }

            // Only the primary file gets moved aside; a corrupt backup stays for forensics
            // and the next save will overwrite it via Replace.
            if (candidate == path) PreserveCorrupt(path);
        }

        // Missing, or unreadable with no usable backup.
        return null;
    }

    private static string GetBackupPath( string path ) => path + ".bak";

    /// <summary>Moves a genuinely unreadable file out of the way so it is neither silently overwritten nor silently lost.</summary>
    private static void PreserveCorrupt( string path )
    {
        try
        {
            // The second-resolution stamp keeps earlier corrupt copies from being overwritten by
            // later ones.
            var corrupt = $"{path}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Move(path, corrupt);
            _logger.Warn("Moved unreadable {0} to {1}", path, corrupt);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Failed to move unreadable {0} aside", path);
        }
    }

    private static void TryDelete( string path )
    {
        try { File.Delete(path); }
        catch { /* best-effort temp cleanup */ }
    }
}
