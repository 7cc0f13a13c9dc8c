/*
 * Converts packets to and from MessagePack bytes. Three custom formatters are tried before the
 * standard resolver. Two option sets are built once: one plain and one with LZ4 block compression.
 * The caller must pass the same compress flag to both directions. A failed deserialization is
 * written to the console and returns null instead of throwing.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;
using Elmerio.Api;
using Elmerio.Api.Helpers;

namespace Elmerio.Serialization
{
    /// <summary>
    /// Uses MessagePack
    /// </summary>
    public class NewPacketSerializer : IPacketSerializer
    {
        private readonly IFormatterResolver _resolver;
        private readonly MessagePackSerializerOptions _messagePackSerializerOptions;
        private readonly MessagePackSerializerOptions _messagePackSerializerOptionsWithCompression;

        public NewPacketSerializer()
        {
            // CompositeResolver uses the listed formatters first and falls back to
            // StandardResolver for every other type.
            _resolver = MessagePack.Resolvers.CompositeResolver.Create(new IMessagePackFormatter[] { new ElmerioValueFormatter(), new ElmerioDateTimeFormatter(), new ElmerioDateTimeNullableFormatter() }, new IFormatterResolver[] { StandardResolver.Instance });
            _messagePackSerializerOptions = MessagePackSerializerOptions.Standard.WithResolver(_resolver);
            // Both option sets share one resolver and differ only in compression.
            _messagePackSerializerOptionsWithCompression =
                MessagePackSerializerOptions.Standard.WithResolver(_resolver).WithCompression(MessagePackCompression.Lz4Block);
        }

        public byte[] SerializePacket(IPacket packet, bool compress = false)
        {
            if (compress)
            {
                return MessagePackSerializer.Serialize(packet, _messagePackSerializerOptionsWithCompression);
            }
            else
            {
                return MessagePackSerializer.Serialize(packet, _messagePackSerializerOptions);
            }
        }

        /// <summary>
        /// Callers must check for a null result, which signals any deserialization failure.
        /// </summary>
        public IPacket DeserializePacket(byte[] data, bool compress = false)
        {
            try
            {
                if (compress)
                {
                    return MessagePackSerializer.Deserialize<IPacket>(data, _messagePackSerializerOptionsWithCompression);
                }
                else
                {
                    return MessagePackSerializer.Deserialize<IPacket>(data, _messagePackSerializerOptions);
                }
            }
            catch (Exception e)
            {
                // The raw bytes are rendered as JSON next to the exception text for diagnosis.
                Console.WriteLine("Failed to deserialize: " + MessagePackSerializer.ConvertToJson(data) + "\nException: " + e.ToString());
                return null;
            }
        }
    }
}
