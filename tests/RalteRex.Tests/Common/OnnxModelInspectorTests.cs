/*
 * Writes minimal ONNX files by hand as Protocol Buffers bytes and checks that
 * OnnxModelInspector.ReadInputSize turns the first input's last two dimensions into height and
 * width, and gives null when an axis is named rather than fixed or the file is empty.
 */
using System.Drawing;
using RalteRex.Common.Helpers;

namespace RalteRex.Tests.Common;

public class OnnxModelInspectorTests
{
    // Protocol Buffers: a length-delimited field, and a dimension with dim_value (1) or dim_param (2).
    private static byte[] Field(int number, params byte[][] parts)
    {
        var payload = parts.SelectMany(p => p).ToArray();
        // The key byte is the field number shifted left three bits with wire type 2; for field 7
        // that is 0x3A.
        return [(byte)(number << 3 | 2), .. Varint((ulong)payload.Length), .. payload];
    }

    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        // Seven bits per byte, low bits first, high bit set while more follow: 640 becomes 0x80
        // 0x05.
        do { bytes.Add((byte)(value & 0x7F | (value > 0x7F ? 0x80u : 0))); value >>= 7; } while (value > 0);
        return [.. bytes];
    }

    private static byte[] Dim(long value) => Field(1, [0x08, .. Varint((ulong)value)]);
    private static byte[] Dim(string name) => Field(1, Field(2, System.Text.Encoding.ASCII.GetBytes(name)));

    private static string WriteModel(params byte[][] dims)
    {
        // ModelProto.ir_version (1), then graph (7) > input (11) > type (2) > tensor_type (1) > shape (2)
        var model = new byte[][] { [0x08, 0x08], Field(7, Field(1, "g"u8.ToArray()), Field(11, Field(1, "images"u8.ToArray()),
            Field(2, Field(1, [0x08, 0x01], Field(2, dims))))) }.SelectMany(b => b).ToArray();
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, model);
        return path;
    }

    [Fact]
    public void ReadInputSize_reads_width_and_height_of_the_first_input()
    {
        // Shape 1, 3, 384, 640 gives width 640 and height 384.
        Assert.Equal(new Size(640, 384), OnnxModelInspector.ReadInputSize(WriteModel(Dim(1), Dim(3), Dim(384), Dim(640))));
    }

    [Fact]
    public void ReadInputSize_gives_null_for_dynamic_axes_and_empty_files()
    {
        Assert.Null(OnnxModelInspector.ReadInputSize(WriteModel(Dim("batch"), Dim(3), Dim("height"), Dim(640))));
        Assert.Null(OnnxModelInspector.ReadInputSize(Path.GetTempFileName()));
    }
}
