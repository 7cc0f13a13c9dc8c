using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RalteRex.Gui.LiveCamera;

/// <summary>
/// Cheap structural check that an MP4 actually contains sample data.
/// Only box headers are read, never sample data.
/// </summary>
internal static class Mp4MediaProbe
{
    /// <summary>
    /// True when no box could be parsed, or when the mdat box payload is non-empty.
    /// I/O errors fail open (return true) so a transient share/permission
    /// problem never hides a playable recording.
    /// </summary>
    public static bool HasMediaData(string filePath)
    {
        try
        {
            using var fs = File.OpenRead(filePath);
            var header = new byte[16];
            long offset = 0;
            long mediaBytes = 0;
            bool sawBox = false;

            // Walks top-level boxes only; mdat nested inside other boxes is not counted.
            while (offset + 8 <= fs.Length)
            {
                fs.Position = offset;
                if (fs.Read(header, 0, 8) != 8)
                    break;

                // Box size includes its own header; a 32-bit size of 1 or 0 has special meaning
                // handled below.
                long size = BinaryPrimitives.ReadUInt32BigEndian(header);
                string type = Encoding.ASCII.GetString(header, 4, 4);
                long headerSize = 8;

                if (size == 1) // 64-bit box size follows the type field
                {
                    if (fs.Read(header, 8, 8) != 8)
                        break;
                    // A 64-bit size with the top bit set turns negative after the cast and stops
                    // the walk at the size check.
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                    headerSize = 16;
                }
                else if (size == 0) // box extends to end of file
                {
                    size = fs.Length - offset;
                }

                // A size smaller than its header is corrupt and would never advance the offset, so
                // the walk stops here.
                if (size < headerSize)
                    break;

                sawBox = true;
                if (type == "mdat")
                    mediaBytes += size - headerSize;

                // An mdat size reaching past the end of a truncated file still counts in full, and
                // the loop then ends.
                offset += size;
            }

            // No parsable box: treat as non-empty and let the caller
            // use the GStreamer path rather than skipping.
            return !sawBox || mediaBytes > 0;
        }
        catch (Exception)
        {
            // Any exception, including a missing file, returns true.
            return true;
        }
    }
}
