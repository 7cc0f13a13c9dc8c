/*
 * Encodes an IElmerioValue as a two-element array: the ElmerioType as an integer, then either the
 * raw value or an empty array when the value has none. For example, a present Color becomes [type,
 * [r, g, b, a]] and a missing Int becomes [type, []]. Deserialize reads the type first and uses it
 * to choose both the Null instance and the reader call for the payload. The writer and reader
 * switches must therefore stay aligned for each type.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using Elmerio.Value;
using Elmerio.Value.SimpleTypes;

namespace Elmerio.Api.Helpers;

[MessagePackFormatter(typeof(IElmerioValue))]
public class ElmerioValueFormatter : IMessagePackFormatter<IElmerioValue>
{
    public void Serialize(ref MessagePackWriter writer, IElmerioValue value, MessagePackSerializerOptions options)
    {
        // The outer count is always 2, and Deserialize returns null for any other count.
        writer.WriteArrayHeader(2);
        writer.WriteInt32((int)value.Type);

        if (value.HasValue)
            WriteValue(ref writer, value);
        else
            writer.WriteArrayHeader(0);
    }

    private void WriteValue(ref MessagePackWriter writer, IElmerioValue value)
    {
        switch (value.Type)
        {
            case ElmerioType.Bool:
                writer.Write(value.As<ElmerioBool>().Value);
                break;
            case ElmerioType.Int:
                writer.WriteInt32(value.As<ElmerioInt>().Value);
                break;
            case ElmerioType.String:
                writer.Write(value.As<ElmerioString>().Value);
                break;
            case ElmerioType.Float:
                writer.Write(value.As<ElmerioFloat>().Value);
                break;
            case ElmerioType.DateTime:
                // DateTime and TimeSpan are written as ticks; the DateTime Kind is lost, and
                // Deserialize marks it Unspecified.
                writer.Write(value.As<ElmerioDateTime>().Value.Ticks);
                break;
            case ElmerioType.TimeSpan:
                writer.Write(value.As<ElmerioTimeSpan>().Value.Ticks);
                break;
            case ElmerioType.Color:
            {
                var color = value.As<ElmerioColor>();

                // Color is the only payload that is itself an array, which is why Deserialize must
                // remember an inner header it has already consumed.
                writer.WriteArrayHeader(4);
                writer.Write(color.R);
                writer.Write(color.G);
                writer.Write(color.B);
                writer.Write(color.A);
                break;
            }
            default:
                // An ElmerioType not listed here throws ArgumentOutOfRangeException.
                throw new ArgumentOutOfRangeException();
        }
    }

    public IElmerioValue? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        var arrayCount = reader.ReadArrayHeader();
        // A wrong outer count returns null instead of throwing.
        if (arrayCount != 2)
            return null;
            
        var type = (ElmerioType)reader.ReadInt32();

        // -1 means no inner array header has been read yet; a non-negative count tells the Color
        // branch not to read its header again.
        var elementCount = -1;
        if (reader.NextMessagePackType == MessagePackType.Array)
        {
            elementCount = reader.ReadArrayHeader();
            // An empty inner array is the marker Serialize writes when HasValue is false. An
            // unlisted type with an empty array falls through to the second switch and throws
            // there.
            if (elementCount == 0)
            {
                switch (type)
                {
                    case ElmerioType.Bool:
                        return ElmerioBool.Null;
                    case ElmerioType.Int:
                        return ElmerioInt.Null;
                    case ElmerioType.DateTime:
                        return ElmerioDateTime.Null;
                    case ElmerioType.TimeSpan:
                        return ElmerioTimeSpan.Null;
                    case ElmerioType.Float:
                        return ElmerioFloat.Null;
                    case ElmerioType.String:
                        return ElmerioString.Null;
                    case ElmerioType.Color:
                        return ElmerioColor.Null;
                }
            }
        }

        switch (type)
        {
            case ElmerioType.Bool:
                return ElmerioBool.Create(reader.ReadBoolean());
            case ElmerioType.Int:
                return ElmerioInt.Create(reader.ReadInt32());
            case ElmerioType.String:
                return ElmerioString.Create(reader.ReadString());
            case ElmerioType.Float:
                // The payload is read as a double and narrowed to float.
                return ElmerioFloat.Create((float)reader.ReadDouble());
            case ElmerioType.DateTime:
                // DateTime values are marked Unspecified, unlike ElmerioDateTimeFormatter, which
                // uses Utc.
                return ElmerioDateTime.Create(DateTime.SpecifyKind(new DateTime(reader.ReadInt64()), DateTimeKind.Unspecified));
            case ElmerioType.TimeSpan:
                return ElmerioTimeSpan.Create(new TimeSpan(reader.ReadInt64()));
            case ElmerioType.Color:
            {
                // For a present Color the header has already been read above, so elementCount is 4
                // and is reused; otherwise the header is read here.
                var ac = elementCount >= 0 ? elementCount : reader.ReadArrayHeader();
                if (ac != 4)
                    throw new Exception("Color has invalid array size:" + ac);

                // Each channel is read as Int32 and truncated to a byte, so 300 becomes 44.
                var r = (byte)reader.ReadInt32();
                var g = (byte)reader.ReadInt32();
                var b = (byte)reader.ReadInt32();
                var a = (byte)reader.ReadInt32();

                return new ElmerioColor(r, g, b, a);
            }
            default:
            {
                throw new ArgumentOutOfRangeException();
            }
        }
    }
}
