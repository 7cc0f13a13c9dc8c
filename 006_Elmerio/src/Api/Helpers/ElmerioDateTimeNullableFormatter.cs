/*
 * Uses the same tick encoding as ElmerioDateTimeFormatter, with null written as MessagePack nil.
 */
using MessagePack;
using MessagePack.Formatters;

namespace Elmerio.Api.Helpers;

public class ElmerioDateTimeNullableFormatter : IMessagePackFormatter<DateTime?>
{
    public void Serialize(ref MessagePackWriter writer, DateTime? value, MessagePackSerializerOptions options)
    {
        if (!value.HasValue)
        {
            writer.WriteNil();
            return;
        }
            
        writer.WriteInt64(value.Value.Ticks);
    }

    public DateTime? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Peeking lets nil be consumed as null, because ReadInt64 cannot read nil; any value that
        // is read back is marked Utc.
        if (reader.NextMessagePackType == MessagePackType.Nil)
        {
            reader.ReadNil();
            return null;
        }
            
        var ticks = reader.ReadInt64();
        return new DateTime(ticks, DateTimeKind.Utc);
    }
}
