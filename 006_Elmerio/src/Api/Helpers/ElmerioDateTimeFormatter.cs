/*
 * Writes a DateTime as its raw tick count and reads it back marked Utc; Kind is not stored, so a
 * Local value comes back with unchanged ticks but labelled Utc.
 */
using MessagePack;
using MessagePack.Formatters;

namespace Elmerio.Api.Helpers;

public class ElmerioDateTimeFormatter : IMessagePackFormatter<DateTime>
{
    public void Serialize(ref MessagePackWriter writer, DateTime value, MessagePackSerializerOptions options)
    {
        writer.WriteInt64(value.Ticks);
    }

    public DateTime Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        var ticks = reader.ReadInt64();
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
