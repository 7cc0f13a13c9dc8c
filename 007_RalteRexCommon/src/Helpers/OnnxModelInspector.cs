using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace RalteRex.Common.Helpers;

/// <summary>
/// Given the path of a .onnx model, reads out of the file's own bytes the one fact
/// needed to run it: the two spatial dimensions of its first (image) input.
///
/// A .onnx model is a Protocol Buffers file: a ModelProto wrapping a GraphProto whose
/// input list has a ValueInfoProto per input, whose TensorShapeProto lists one
/// Dimension per axis, each holding either a literal <c>dim_value</c> or a symbolic
/// <c>dim_param</c> name when the axis is dynamic. Only literal values can be read;
/// an input with dynamic height or width yields null.
/// </summary>
public static class OnnxModelInspector
{
    /// <summary>
    /// Maps the file through the operating system's file cache and reads it as a byte span,
    /// instead of copying the whole, possibly very large, file into a managed byte[] first.
    /// Returns null if the file is empty.
    ///
    /// A file too large to address as a single span falls back to the plain byte[] path.
    /// </summary>
    public static Size? ReadInputSize( string onnxFilePath )
    {
        var fileLength = new FileInfo(onnxFilePath).Length;
        if (fileLength == 0) return null;
        // Span lengths are int, so files over 2 GB are read whole into memory instead.
        if (fileLength > int.MaxValue) return ReadInputSize(File.ReadAllBytes(onnxFilePath));

        using var stream = new FileStream(onnxFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Opened read-only with sharing that allows others to write or delete, so inspecting a
        // model in use does not block it.
        using var mapping = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
        using var accessor = mapping.CreateViewAccessor(0, fileLength, MemoryMappedFileAccess.Read);

        var handle = accessor.SafeMemoryMappedViewHandle;
        unsafe
        {
            byte* pointer = null;
            handle.AcquirePointer(ref pointer);
            try
            {
                return ReadInputSize(new ReadOnlySpan<byte>(pointer, (int)fileLength));
            }
            finally
            {
                // The pointer is released only if it was acquired, so the handle's reference count
                // stays balanced.
                if (pointer is not null) handle.ReleasePointer();
            }
        }
    }

    /// <param name="bytes">Entire contents of the .onnx file.</param>
    private static Size? ReadInputSize( ReadOnlySpan<byte> bytes )
    {
        // ModelProto (onnx.proto): field 7 = graph (GraphProto)
        if (!TryFindField(new ProtoReader(bytes), 7, out var graph)) return default;

        // GraphProto: field 11 = input (repeated ValueInfoProto)
        if (!TryFindField(new ProtoReader(graph), 11, out var inputInfo)) return default;

        // ValueInfoProto: field 2 = type (TypeProto)
        if (!TryFindField(new ProtoReader(inputInfo), 2, out var type)) return default;

        // TypeProto: field 1 = tensor_type (TypeProto.Tensor)
        if (!TryFindField(new ProtoReader(type), 1, out var tensorType)) return default;

        // TypeProto.Tensor: field 2 = shape (TensorShapeProto)
        if (!TryFindField(new ProtoReader(tensorType), 2, out var shape)) return default;

        // TensorShapeProto: field 1 = dim (repeated Dimension)
        var dims = new List<long?>();
        var reader = new ProtoReader(shape);
        while (reader.TryReadTag(out var fieldNumber, out var wireType))
        {
            // Field 1 with wire type 2 is a Dimension submessage; anything else is skipped.
            if (fieldNumber == 1 && wireType == 2)
                dims.Add(ReadDimensionValue(reader.ReadLengthDelimited()));
            else
                reader.SkipField(wireType);
        }

        // Image inputs end in H, W (NCHW, or CHW without a batch axis), so the final two
        // axes are used rather than fixed indices. If either is dynamic/unknown, return
        // null rather than guessing a size.
        if (dims.Count < 2) return default;
        var heightValue = dims[ ^2 ];
        var widthValue = dims[ ^1 ];

        // Zero, negative or missing dimensions give null, the same as dynamic ones.
        if (heightValue is not > 0 || widthValue is not > 0) return default;
        return new Size((int)widthValue.Value, (int)heightValue.Value);
    }

    /// <summary>
    /// A Dimension's TensorShapeProto.Dimension.dim_value (field 1, varint) if it has one,
    /// or null when the dimension is symbolic (dim_param, field 2) -- which a dynamic-axes
    /// export uses in place of a literal value.
    /// </summary>
    private static long? ReadDimensionValue( ReadOnlySpan<byte> dimBytes )
    {
        var reader = new ProtoReader(dimBytes);
        while (reader.TryReadTag(out var fieldNumber, out var wireType))
        {
            // The first literal value or symbolic name found decides the result.
            if (fieldNumber == 1 && wireType == 0) return (long)reader.ReadVarint();
            if (fieldNumber == 2 && wireType == 2)
            {
                reader.ReadLengthDelimited();
                return default;
            }

            reader.SkipField(wireType);
        }

        return default;
    }

    /// <summary>Finds the first field with the target field number whose wire type is length-delimited (message/string/bytes) and returns its bytes.</summary>
    private static bool TryFindField( ProtoReader reader, int targetField, out ReadOnlySpan<byte> payload )
    {
        while (reader.TryReadTag(out var fieldNumber, out var wireType))
        {
            if (fieldNumber == targetField && wireType == 2)
            {
                payload = reader.ReadLengthDelimited();
                return true;
            }

            reader.SkipField(wireType);
        }

        payload = default;
        return false;
    }



    /// <summary>The subset of Protocol Buffers wire format needed to walk an ONNX file without a full parser.</summary>
    private ref struct ProtoReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _pos;

        public ProtoReader( ReadOnlySpan<byte> data )
        {
            _data = data;
            _pos  = 0;
        }

        public bool TryReadTag( out int fieldNumber, out int wireType )
        {
            if (_pos >= _data.Length)
            {
                fieldNumber = 0;
                wireType    = 0;
                return false;
            }

            var tag     = ReadVarint();
            // The low three bits of a tag are the wire type, the rest the field number; e.g. tag
            // 0x3A is field 7, type 2.
            fieldNumber = (int)( tag >> 3 );
            wireType    = (int)( tag & 0x7 );
            return true;
        }

        public ulong ReadVarint()
        {
            ulong result = 0;
            var shift = 0;

            // Truncated input ends the varint at the end of data instead of throwing.
            while (_pos < _data.Length)
            {
                var b = _data[ _pos++ ];
                // Bytes carry 7 payload bits, low group first; e.g. 0xAC 0x02 decodes to 300.
                result |= (ulong)( b & 0x7F ) << shift;
                if (( b & 0x80 ) == 0) break;

                shift += 7;
            }

            return result;
        }

        public ReadOnlySpan<byte> ReadLengthDelimited()
        {
            var length = (int)ReadVarint();
            // A length past the end is clamped to the bytes left, so malformed files yield short
            // data rather than an exception.
            if (length < 0 || _pos + length > _data.Length) length = Math.Max(0, _data.Length - _pos);

            var span = _data.Slice(_pos, length);
            _pos += length;
            return span;
        }

        public void SkipField( int wireType )
        {
            switch (wireType)
            {
                case 0: ReadVarint(); break;
                case 1: _pos = Math.Min(_data.Length, _pos + 8); break;
                case 2: ReadLengthDelimited(); break;

                case 5: _pos = Math.Min(_data.Length, _pos + 4); break;
                // Unknown or group wire types end the read, since their length cannot be known.
                default: _pos = _data.Length; break;
            }
        }
    }
}
