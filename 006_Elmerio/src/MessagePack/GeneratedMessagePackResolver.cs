/*
 * Maps the program's packet, credential, node and value types to MessagePack formatters, and
 * defines most of those formatters. GeneratedMessagePackResolver.GetFormatter<T> reads a per-type
 * static cache. The cache's static constructor turns typeof(T) into a case number through a lookup
 * table and builds the matching formatter once, or leaves null when T is not listed. Most object
 * formatters write a fixed-length array with one slot per field and read it back by position,
 * skipping any extra slots; PacketWifiNetwork and ZeroConfigurationPacket use string-keyed maps
 * instead. The IPacket, IElmerioCredential and INodeAttributes formatters wrap a value as a
 * two-element [key, body] array and choose the concrete class from the key. Nested fields are
 * looked up through options.Resolver, so each formatter relies on the resolver set in the options
 * it is given.
 */
using System;
using System.Buffers;
using MessagePack;
using MessagePack.Internal;
using MessagePack.Formatters;
using System.Runtime.CompilerServices;

#pragma warning disable SA1649 // File name should match first type name
#pragma warning disable SA1402 // File may only contain a single type
#pragma warning disable SA1516 // Elements should be separated by blank line

namespace MessagePack
{
    #nullable disable

    /// <summary>
    /// Resolver reached only through Instance. It keeps no per-instance state: each lookup goes
    /// through the static FormatterCache&lt;T&gt;, so every caller shares the same formatter
    /// objects no matter which reference to the resolver it holds.
    /// </summary>
    internal class GeneratedMessagePackResolver : IFormatterResolver
    {
        /// <summary>
        /// The single shared resolver. The constructor is private, so this field is the only way
        /// other code can obtain it.
        /// </summary>
        public static readonly IFormatterResolver Instance = new GeneratedMessagePackResolver();

        /// <summary>
        /// Private so that no second instance can be created; the caches are static, so one would
        /// add nothing anyway.
        /// </summary>
        private GeneratedMessagePackResolver()
        {
        }

        /// <summary>
        /// Returns the formatter for T with a single static field read. The value is null when T is
        /// not a key of closedTypeLookup, which tells the caller that this resolver cannot handle
        /// T. The first call for a given T triggers the cache's static constructor; later calls
        /// only read the stored field.
        /// </summary>
        public MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// Holds one formatter per closed type T. The runtime runs the static constructor once for
        /// each T, before Formatter is first read, and guards that run across threads, so each
        /// formatter is built at most once per process.
        /// </summary>
        private static class FormatterCache<T>
        {
            /// <summary>
            /// Null for types this resolver does not know. Otherwise it is the one instance handed
            /// out for every later GetFormatter&lt;T&gt; call, so a formatter must keep no per-call
            /// state in its fields.
            /// </summary>
            internal static readonly MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            /// <summary>
            /// Looks up T through its runtime Type, because the helper's table and switch are not
            /// generic.
            /// </summary>
            static FormatterCache()
            {
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                // The cast runs only for a non-null result, so an unknown T leaves Formatter at
                // its default null and does not throw.
                if (f != null)
                {
                    // The cast matches because each switch case builds the formatter for exactly
                    // the type keyed to that number. For example, typeof(HeartbeatPacket) maps to
                    // 21, and case 21 returns a HeartbeatPacketFormatter, which implements
                    // IMessagePackFormatter<HeartbeatPacket>.
                    Formatter = (MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }

        /// <summary>
        /// Non-generic half of the lookup. It turns a Type into a new formatter object through an
        /// int code, so a single switch covers every listed type.
        /// </summary>
        private static class GeneratedMessagePackResolverGetFormatterHelper
        {
            /// <summary>
            /// Maps each supported closed type to a case number in GetFormatter's switch, and the
            /// numbers must match the cases one for one. The capacity of 70 equals the entry count,
            /// keys 0 to 69. Matching is by exact type: List&lt;PacketNode&gt; is not listed, so it
            /// gets null even though IEnumerable&lt;PacketNode&gt; is listed.
            /// </summary>
            private static readonly global::System.Collections.Generic.Dictionary<Type, int> closedTypeLookup = new global::System.Collections.Generic.Dictionary<Type, int>(70)
            {
                { typeof(global::System.Collections.Generic.List<global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork>), 0 },
                { typeof(global::System.Collections.Generic.IEnumerable<global::Elmerio.Api.Node.PacketNode>), 1 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.NodeGroup>), 2 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.ThingNodeGroup>), 3 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem>), 4 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem>), 5 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem>), 6 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>), 7 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.ThingManagement.PacketThing>), 8 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Node.NodeId>), 9 },
                { typeof(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Value.IElmerioValue>), 10 },
                { typeof(global::Elmerio.Api.Enums.LoginResponseType), 11 },
                { typeof(global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType), 12 },
                { typeof(global::Elmerio.Node.NodeKind), 13 },
                { typeof(global::Elmerio.Node.NodeType), 14 },
                { typeof(global::Elmerio.Node.ElmerioUnit), 15 },
                { typeof(global::Elmerio.Api.IPacket), 16 },
                { typeof(global::Elmerio.Api.Login.Credentials.IElmerioCredential), 17 },
                { typeof(global::Elmerio.Api.Node.INodeAttributes), 18 },
                { typeof(global::Elmerio.Api.AckToThingPacket), 19 },
                { typeof(global::Elmerio.Api.ClientReceivedSessionCreateAckPacket), 20 },
                { typeof(global::Elmerio.Api.HeartbeatPacket), 21 },
                { typeof(global::Elmerio.Api.LogoutPacket), 22 },
                { typeof(global::Elmerio.Api.ProtocolViolationPacket), 23 },
                { typeof(global::Elmerio.Api.UpdateClientNodeSubscriptionPacket), 24 },
                { typeof(global::Elmerio.Api.UpdateNodesFromThingPacket), 25 },
                { typeof(global::Elmerio.Api.UpdateNodesFromUserAck), 26 },
                { typeof(global::Elmerio.Api.UpdateNodesFromUserPacket), 27 },
                { typeof(global::Elmerio.Api.UpdateThingAckPacket), 28 },
                { typeof(global::Elmerio.Api.UpdateThingPacket), 29 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket), 30 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket), 31 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket), 32 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket), 33 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareDataAck), 34 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket), 35 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket), 36 },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket), 37 },
                { typeof(global::Elmerio.Api.Login.ThingSessionCreateAckPacket), 38 },
                { typeof(global::Elmerio.Api.Login.ThingSessionCreatePacket), 39 },
                { typeof(global::Elmerio.Api.Login.UserSessionCreateAckPacket), 40 },
                { typeof(global::Elmerio.Api.Login.UserSessionCreatePacket), 41 },
                { typeof(global::Elmerio.Api.Login.Credentials.DeviceTokenCredential), 42 },
                { typeof(global::Elmerio.Api.Login.Credentials.SessionTokenCredential), 43 },
                { typeof(global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential), 44 },
                { typeof(global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential), 45 },
                { typeof(global::Elmerio.Api.Node.EnumNodeAttributes), 46 },
                { typeof(global::Elmerio.Api.Node.NodeGroup), 47 },
                { typeof(global::Elmerio.Api.Node.PacketNode), 48 },
                { typeof(global::Elmerio.Api.Node.RangeNodeAttributes), 49 },
                { typeof(global::Elmerio.Api.Node.ThingNodeGroup), 50 },
                { typeof(global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult), 51 },
                { typeof(global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem), 52 },
                { typeof(global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem), 53 },
                { typeof(global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem), 54 },
                { typeof(global::Elmerio.Api.NodeUpdates.ValueUpdateItem), 55 },
                { typeof(global::Elmerio.Api.ThingManagement.AddThingPacket), 56 },
                { typeof(global::Elmerio.Api.ThingManagement.AddThingResponsePacket), 57 },
                { typeof(global::Elmerio.Api.ThingManagement.GetThingListPacket), 58 },
                { typeof(global::Elmerio.Api.ThingManagement.GetThingListResponsePacket), 59 },
                { typeof(global::Elmerio.Api.ThingManagement.PacketThing), 60 },
                { typeof(global::Elmerio.Api.ThingManagement.RemoveThingPacket), 61 },
                { typeof(global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket), 62 },
                { typeof(global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork), 63 },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket), 64 },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket), 65 },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket), 66 },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket), 67 },
                { typeof(global::Elmerio.Node.NodeId), 68 },
                { typeof(global::Elmerio.Value.IElmerioValue), 69 },
            };

            /// <summary>
            /// Returns a new formatter for t, or null when t has no entry. Each call creates a
            /// fresh object; FormatterCache keeps the one made on the first call.
            /// </summary>
            internal static object GetFormatter(Type t)
            {
                int key;
                // Unlisted types return here, before the switch runs.
                if (!closedTypeLookup.TryGetValue(t, out key)) return null;

                // Each key selects one formatter class. A key added to the table without a
                // matching case would fall to default and give null.
                switch (key)
                {
                    // The concrete List<PacketWifiNetwork> type of
                    // ZeroConfigurationPacket.WifiNetworks. Its elements go through the resolver's
                    // formatter for PacketWifiNetwork, which is the map-shaped formatter from case
                    // 63.
                    case 0: return new MessagePack.Formatters.ListFormatter<global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork>();
                    // IEnumerable<PacketNode> is the declared type of Nodes in NodeGroup and
                    // ThingNodeGroup. This library formatter writes the sequence as an array, and
                    // on read returns a collection typed only as that interface.
                    case 1: return new MessagePack.Formatters.InterfaceEnumerableFormatter<global::Elmerio.Api.Node.PacketNode>();
                    // Cases 2 to 10 cover the IReadOnlyList<> field types used by the packets
                    // below. Each list is written as an array, and each element goes through the
                    // resolver's formatter for its own element type.
                    case 2: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Api.Node.NodeGroup>();
                    case 3: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Api.Node.ThingNodeGroup>();
                    case 4: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem>();
                    case 5: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem>();
                    case 6: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem>();
                    case 7: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>();
                    case 8: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Api.ThingManagement.PacketThing>();
                    case 9: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Node.NodeId>();
                    // Each element of this list goes through the resolver's IElmerioValue
                    // formatter, which this resolver supplies from case 69.
                    case 10: return new MessagePack.Formatters.InterfaceReadOnlyListFormatter<global::Elmerio.Value.IElmerioValue>();
                    // Cases 11 to 15 are the enum formatters defined below, each writing the value
                    // as a 32-bit integer.
                    case 11: return new Elmerio.Api.Enums.LoginResponseTypeFormatter();
                    case 12: return new Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultTypeFormatter();
                    case 13: return new Elmerio.Node.NodeKindFormatter();
                    case 14: return new Elmerio.Node.NodeTypeFormatter();
                    case 15: return new Elmerio.Node.ElmerioUnitFormatter();
                    // Cases 16 to 18 are the union formatters, which tag each concrete class with
                    // a small integer key.
                    case 16: return new Elmerio.Api.IPacketFormatter();
                    case 17: return new Elmerio.Api.Login.Credentials.IElmerioCredentialFormatter();
                    case 18: return new Elmerio.Api.Node.INodeAttributesFormatter();
                    // Cases 19 to 68 are the per-class formatters defined in this file, in the
                    // same order as the table.
                    case 19: return new Elmerio.Api.AckToThingPacketFormatter();
                    case 20: return new Elmerio.Api.ClientReceivedSessionCreateAckPacketFormatter();
                    case 21: return new Elmerio.Api.HeartbeatPacketFormatter();
                    case 22: return new Elmerio.Api.LogoutPacketFormatter();
                    case 23: return new Elmerio.Api.ProtocolViolationPacketFormatter();
                    case 24: return new Elmerio.Api.UpdateClientNodeSubscriptionPacketFormatter();
                    case 25: return new Elmerio.Api.UpdateNodesFromThingPacketFormatter();
                    case 26: return new Elmerio.Api.UpdateNodesFromUserAckFormatter();
                    case 27: return new Elmerio.Api.UpdateNodesFromUserPacketFormatter();
                    case 28: return new Elmerio.Api.UpdateThingAckPacketFormatter();
                    case 29: return new Elmerio.Api.UpdateThingPacketFormatter();
                    case 30: return new Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacketFormatter();
                    case 31: return new Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacketFormatter();
                    case 32: return new Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacketFormatter();
                    case 33: return new Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacketFormatter();
                    case 34: return new Elmerio.Api.Firmware.UpdateFirmwareDataAckFormatter();
                    case 35: return new Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacketFormatter();
                    case 36: return new Elmerio.Api.Firmware.UpdateFirmwareFromUserPacketFormatter();
                    case 37: return new Elmerio.Api.Firmware.UpdateFirmwareToThingPacketFormatter();
                    case 38: return new Elmerio.Api.Login.ThingSessionCreateAckPacketFormatter();
                    case 39: return new Elmerio.Api.Login.ThingSessionCreatePacketFormatter();
                    case 40: return new Elmerio.Api.Login.UserSessionCreateAckPacketFormatter();
                    case 41: return new Elmerio.Api.Login.UserSessionCreatePacketFormatter();
                    case 42: return new Elmerio.Api.Login.Credentials.DeviceTokenCredentialFormatter();
                    case 43: return new Elmerio.Api.Login.Credentials.SessionTokenCredentialFormatter();
                    case 44: return new Elmerio.Api.Login.Credentials.ThirdPartyTokenCredentialFormatter();
                    case 45: return new Elmerio.Api.Login.Credentials.UsernamePasswordCredentialFormatter();
                    case 46: return new Elmerio.Api.Node.EnumNodeAttributesFormatter();
                    case 47: return new Elmerio.Api.Node.NodeGroupFormatter();
                    case 48: return new Elmerio.Api.Node.PacketNodeFormatter();
                    case 49: return new Elmerio.Api.Node.RangeNodeAttributesFormatter();
                    case 50: return new Elmerio.Api.Node.ThingNodeGroupFormatter();
                    case 51: return new Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultFormatter();
                    case 52: return new Elmerio.Api.NodeUpdates.FunctionExecutionRequestItemFormatter();
                    case 53: return new Elmerio.Api.NodeUpdates.FunctionExecutionResponseItemFormatter();
                    case 54: return new Elmerio.Api.NodeUpdates.NodeUpdateResulItemFormatter();
                    case 55: return new Elmerio.Api.NodeUpdates.ValueUpdateItemFormatter();
                    case 56: return new Elmerio.Api.ThingManagement.AddThingPacketFormatter();
                    case 57: return new Elmerio.Api.ThingManagement.AddThingResponsePacketFormatter();
                    case 58: return new Elmerio.Api.ThingManagement.GetThingListPacketFormatter();
                    case 59: return new Elmerio.Api.ThingManagement.GetThingListResponsePacketFormatter();
                    case 60: return new Elmerio.Api.ThingManagement.PacketThingFormatter();
                    case 61: return new Elmerio.Api.ThingManagement.RemoveThingPacketFormatter();
                    case 62: return new Elmerio.Api.ThingManagement.RemoveThingResponsePacketFormatter();
                    case 63: return new Elmerio.Api.ZeroConfiguration.PacketWifiNetworkFormatter();
                    case 64: return new Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacketFormatter();
                    case 65: return new Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacketFormatter();
                    case 66: return new Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacketFormatter();
                    case 67: return new Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacketFormatter();
                    // NodeId is written as a two-slot array: DeviceId, then NodeName.
                    case 68: return new Elmerio.Node.NodeIdFormatter();
                    // Values of IElmerioValue are handled by a hand-written formatter from the
                    // helpers namespace rather than one of the array formatters in this file.
                    case 69: return new global::Elmerio.Api.Helpers.ElmerioValueFormatter();
                    // Reached only if a listed key had no case. Returning null then leaves that
                    // type's cache empty for good, because the static constructor does not run
                    // again.
                    default: return null;
                }
            }
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Writes AckToThingPacket as a one-slot array holding PacketId, and reads it back by position.
    /// The packet is built with its parameterless constructor, and PacketId is set afterwards.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class AckToThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.AckToThingPacket>
    {


        /// <summary>
        /// A null packet becomes a MessagePack nil, which Deserialize turns back into null, so null
        /// survives a round trip.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.AckToThingPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The header count must equal the number of values that follow. Here that is one slot,
            // index 0, for PacketId; a mismatch would misalign every value after this packet in
            // the stream.
            writer.WriteArrayHeader(1);
            writer.Write(value.PacketId);
        }

        /// <summary>
        /// Reads a nil as null. Otherwise it reads an array and takes slot 0 as PacketId, whatever
        /// the array's length.
        /// </summary>
        public global::Elmerio.Api.AckToThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // TryReadNil consumes the nil only when one is present; otherwise the reader stays at
            // the array header.
            if (reader.TryReadNil())
            {
                return null;
            }


            // Raises reader.Depth and throws if the options' security limit is exceeded, before
            // any nested data is read. The reader.Depth-- before the return undoes it, so the two
            // must stay paired.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __PacketId__ = default(int);
            

            // Visits every slot the sender wrote. Slot 0 is PacketId and any later slots are
            // skipped, so an array with extra fields still reads. An empty array leaves PacketId
            // at 0.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __PacketId__ = reader.ReadInt32();
                        break;
                    default:
                        // Skip consumes the whole unknown element, including any nested arrays or
                        // maps, so the next slot starts at the right byte.
                        reader.Skip();
                        break;
                }
            }

            // Built only after every slot has been read, so slots that were absent keep the
            // defaults given to the locals.
            var ____result = new global::Elmerio.Api.AckToThingPacket();
            ____result.PacketId = __PacketId__;
            // Undoes the DepthStep above. The early return for nil never raised the depth, so it
            // has nothing to undo.
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// A packet with no fields. It is written as an empty array, and on read whatever value is
    /// there is discarded.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ClientReceivedSessionCreateAckPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ClientReceivedSessionCreateAckPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ClientReceivedSessionCreateAckPacket value, MessagePackSerializerOptions options)
        {
            // Null still becomes nil, so a null packet stays distinguishable from an empty one.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // An empty array marks the packet as present; no field data follows.
            writer.WriteArrayHeader(0);
        }

        public global::Elmerio.Api.ClientReceivedSessionCreateAckPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Only nil is treated specially; any other value yields a new packet.
            if (reader.TryReadNil())
            {
                return null;
            }

            // Discards the array and anything inside it in one step. The method never calls
            // DepthStep, so it has no Depth-- to pair with it.
            reader.Skip();
            // Always a fresh, empty instance. Extra values a sender put in the array are lost.
            var ____result = new global::Elmerio.Api.ClientReceivedSessionCreateAckPacket();

            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One-slot array holding HeartbeatNumber. Unlike AckToThingPacket, the value goes to the
    /// constructor rather than being set afterwards.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class HeartbeatPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.HeartbeatPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.HeartbeatPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // One slot, index 0, which Deserialize reads as HeartbeatNumber.
            writer.WriteArrayHeader(1);
            // HeartbeatNumber is an int and is written in the smallest MessagePack integer form
            // that holds it; ReadInt32 accepts any of those forms.
            writer.Write(value.HeartbeatNumber);
        }

        public global::Elmerio.Api.HeartbeatPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- just before the return.
            options.Security.DepthStep(ref reader);
            // length is what the sender wrote, not 1. For example, a two-slot array reads slot 0
            // and skips slot 1.
            var length = reader.ReadArrayHeader();
            // Stays 0 when the array is empty.
            var __HeartbeatNumber__ = default(int);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __HeartbeatNumber__ = reader.ReadInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // An array with no slots still produces a packet, with HeartbeatNumber 0.
            var ____result = new global::Elmerio.Api.HeartbeatPacket(__HeartbeatNumber__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Same empty-array shape as the session-create acknowledgement: only the array header is
    /// written, and Deserialize checks for nil before skipping.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class LogoutPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.LogoutPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.LogoutPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Zero slots; a logout carries no data.
            writer.WriteArrayHeader(0);
        }

        public global::Elmerio.Api.LogoutPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Any value other than nil, even one that is not an array, is skipped and still
            // produces a LogoutPacket.
            reader.Skip();
            var ____result = new global::Elmerio.Api.LogoutPacket();

            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// A packet with no fields: an empty array on write, then a skip and a new instance on read.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ProtocolViolationPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ProtocolViolationPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ProtocolViolationPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The header alone tells a present packet apart from nil.
            writer.WriteArrayHeader(0);
        }

        public global::Elmerio.Api.ProtocolViolationPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Any non-nil value is consumed whole and ignored, so the stream stays aligned for
            // what follows.
            reader.Skip();
            var ____result = new global::Elmerio.Api.ProtocolViolationPacket();

            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One-slot array carrying SubscriptionsEnabled; on read the value goes to the constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateClientNodeSubscriptionPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.UpdateClientNodeSubscriptionPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.UpdateClientNodeSubscriptionPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(1);
            // Written as a MessagePack boolean. ReadBoolean on the reading side expects exactly
            // that type in slot 0 and throws on anything else.
            writer.Write(value.SubscriptionsEnabled);
        }

        public global::Elmerio.Api.UpdateClientNodeSubscriptionPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            // Defaults to false, so an empty array reads as subscriptions switched off.
            var __SubscriptionsEnabled__ = default(bool);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __SubscriptionsEnabled__ = reader.ReadBoolean();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // The constructor receives the flag even when slot 0 was absent, in which case it gets
            // false.
            var ____result = new global::Elmerio.Api.UpdateClientNodeSubscriptionPacket(__SubscriptionsEnabled__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Six-slot array: PacketId, then five read-only lists in a fixed order. Each list is encoded
    /// by the resolver's list formatter for its element type.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateNodesFromThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.UpdateNodesFromThingPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.UpdateNodesFromThingPacket value, MessagePackSerializerOptions options)
        {
            // Only the packet itself is checked for null here; null lists inside it are left to
            // the list formatters.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The resolver is read once and reused for each nested field. Nested types are only
            // found through it, so this formatter works only with options whose resolver can
            // supply them.
            var formatterResolver = options.Resolver;
            // Slot order is the contract with Deserialize: 0 PacketId, 1 NewNodeGroups, 2
            // RemovedNodes, 3 ValueUpdates, 4 UpdateResults, 5 FunctionExecutionResponses.
            // Reordering these writes without reordering the cases breaks every reader.
            writer.WriteArrayHeader(6);
            writer.Write(value.PacketId);
            // A null list is passed on to the list formatter, which writes nil for it, so the slot
            // count stays six.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.NodeGroup>>().Serialize(ref writer, value.NewNodeGroups, options);
            // RemovedNodes is a list of NodeId, each written as a two-slot array by the NodeId
            // formatter.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Node.NodeId>>().Serialize(ref writer, value.RemovedNodes, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>>().Serialize(ref writer, value.ValueUpdates, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem>>().Serialize(ref writer, value.UpdateResults, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem>>().Serialize(ref writer, value.FunctionExecutionResponses, options);

        }

        public global::Elmerio.Api.UpdateNodesFromThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- after the loop. Each nested list and item steps the
            // depth again, so deep node groups can reach the limit.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // If fewer than six slots are present, the later lists stay null. For example, length
            // 3 fills only PacketId, NewNodeGroups and RemovedNodes.
            var length = reader.ReadArrayHeader();
            var __PacketId__ = default(int);
            var __NewNodeGroups__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.NodeGroup>);
            var __RemovedNodes__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Node.NodeId>);
            var __ValueUpdates__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>);
            var __UpdateResults__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem>);
            var __FunctionExecutionResponses__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __PacketId__ = reader.ReadInt32();
                        break;
                    case 1:
                        // Each list is read in full before the next slot, so a failure inside one
                        // list stops the whole packet.
                        __NewNodeGroups__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.NodeGroup>>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __RemovedNodes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Node.NodeId>>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __ValueUpdates__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __UpdateResults__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem>>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        __FunctionExecutionResponses__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem>>().Deserialize(ref reader, options);
                        break;
                    default:
                        // Slots from index 6 onward are skipped.
                        reader.Skip();
                        break;
                }
            }

            // All six values go to the constructor, including nulls for lists that were nil or
            // absent.
            var ____result = new global::Elmerio.Api.UpdateNodesFromThingPacket(__PacketId__, __NewNodeGroups__, __RemovedNodes__, __ValueUpdates__, __UpdateResults__, __FunctionExecutionResponses__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One-slot acknowledgement carrying PacketId, set on a new instance after the read.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateNodesFromUserAckFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.UpdateNodesFromUserAck>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.UpdateNodesFromUserAck value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The same one-int layout as AckToThingPacket and UpdateThingAckPacket; only the union
            // key tells them apart when they travel as IPacket.
            writer.WriteArrayHeader(1);
            writer.Write(value.PacketId);
        }

        public global::Elmerio.Api.UpdateNodesFromUserAck Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __PacketId__ = default(int);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __PacketId__ = reader.ReadInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // PacketId is assigned after construction, so an empty array gives PacketId 0.
            var ____result = new global::Elmerio.Api.UpdateNodesFromUserAck();
            ____result.PacketId = __PacketId__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Three-slot array: PacketId, then the value updates and the function execution requests.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateNodesFromUserPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.UpdateNodesFromUserPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.UpdateNodesFromUserPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 1 is ValueUpdates and index 2 is FunctionExecutionRequests; Deserialize uses
            // the same numbering.
            writer.WriteArrayHeader(3);
            writer.Write(value.PacketId);
            // Each ValueUpdateItem is a two-slot array of NodeId and value.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>>().Serialize(ref writer, value.ValueUpdates, options);
            // Each FunctionExecutionRequestItem is a three-slot array: NodeId, FunctionId and
            // Arguments.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem>>().Serialize(ref writer, value.FunctionExecutionRequests, options);

        }

        public global::Elmerio.Api.UpdateNodesFromUserPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A two-slot array leaves FunctionExecutionRequests null; in a four-slot array the
            // last element is skipped.
            var length = reader.ReadArrayHeader();
            var __PacketId__ = default(int);
            var __ValueUpdates__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>);
            var __FunctionExecutionRequests__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __PacketId__ = reader.ReadInt32();
                        break;
                    case 1:
                        // Nil in this slot gives a null list rather than an empty one.
                        __ValueUpdates__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __FunctionExecutionRequests__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // The constructor receives the three values in slot order, with nulls for absent
            // lists.
            var ____result = new global::Elmerio.Api.UpdateNodesFromUserPacket(__PacketId__, __ValueUpdates__, __FunctionExecutionRequests__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One-slot acknowledgement carrying PacketId, read through the parameterless constructor and a
    /// property set.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateThingAckPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.UpdateThingAckPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.UpdateThingAckPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(1);
            // PacketId is an int in the smallest integer form that fits.
            writer.Write(value.PacketId);
        }

        public global::Elmerio.Api.UpdateThingAckPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __PacketId__ = default(int);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __PacketId__ = reader.ReadInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // An empty array gives PacketId 0.
            var ____result = new global::Elmerio.Api.UpdateThingAckPacket();
            ____result.PacketId = __PacketId__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Three-slot array holding ThingId, ThingToken and ThingName. The strings go through the
    /// resolver's string formatter, which writes nil for null.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.UpdateThingPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.UpdateThingPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // ThingId is an int at index 0; the two strings follow at indexes 1 and 2.
            writer.Write(value.ThingId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingName, options);
        }

        public global::Elmerio.Api.UpdateThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ThingId__ = default(int);
            var __ThingToken__ = default(string);
            var __ThingName__ = default(string);
            

            // With length 1 only ThingId is read, and both strings stay null.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ThingId__ = reader.ReadInt32();
                        break;
                    case 1:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __ThingName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Each property is set from its local after construction. An absent slot therefore
            // assigns null or 0, even if the constructor had set a different value.
            var ____result = new global::Elmerio.Api.UpdateThingPacket();
            ____result.ThingId = __ThingId__;
            ____result.ThingToken = __ThingToken__;
            ____result.ThingName = __ThingName__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Four slots: CorrelationId (ushort), ThingToken, FirmwareSize (ulong) and FirmwareMd5.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareBeginFromUserPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 CorrelationId, 1 ThingToken, 2 FirmwareSize, 3 FirmwareMd5.
            writer.WriteArrayHeader(4);
            // CorrelationId is a ushort here and in each firmware packet below, and is read back
            // with ReadUInt16.
            writer.Write(value.CorrelationId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
            // FirmwareSize is a ulong read back with ReadUInt64, so sizes beyond the int range
            // survive the trip.
            writer.Write(value.FirmwareSize);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FirmwareMd5, options);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            var __ThingToken__ = default(string);
            var __FirmwareSize__ = default(ulong);
            var __FirmwareMd5__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    case 1:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        // A negative integer in this slot cannot become a ulong, so ReadUInt64
                        // does not accept it.
                        __FirmwareSize__ = reader.ReadUInt64();
                        break;
                    case 3:
                        __FirmwareMd5__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // An absent FirmwareMd5 slot leaves the property null.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket();
            ____result.CorrelationId = __CorrelationId__;
            ____result.ThingToken = __ThingToken__;
            ____result.FirmwareSize = __FirmwareSize__;
            ____result.FirmwareMd5 = __FirmwareMd5__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// The user-side begin packet without ThingToken, so the slots shift: 0 CorrelationId, 1
    /// FirmwareSize, 2 FirmwareMd5.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareBeginToThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Three slots; CorrelationId and FirmwareSize are numbers written directly, and only
            // FirmwareMd5 needs the resolver.
            writer.WriteArrayHeader(3);
            writer.Write(value.CorrelationId);
            writer.Write(value.FirmwareSize);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FirmwareMd5, options);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            var __FirmwareSize__ = default(ulong);
            var __FirmwareMd5__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    case 1:
                        // Here slot 1 is FirmwareSize, while in the user-side begin packet slot 1
                        // is ThingToken, so the two layouts are not interchangeable.
                        __FirmwareSize__ = reader.ReadUInt64();
                        break;
                    case 2:
                        __FirmwareMd5__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Properties are assigned in slot order after construction.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket();
            ____result.CorrelationId = __CorrelationId__;
            ____result.FirmwareSize = __FirmwareSize__;
            ____result.FirmwareMd5 = __FirmwareMd5__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Two slots: CorrelationId and ThingToken.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareCommitFromUserPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 CorrelationId, index 1 ThingToken.
            writer.WriteArrayHeader(2);
            writer.Write(value.CorrelationId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            var __ThingToken__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    case 1:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // An empty array gives CorrelationId 0 and a null ThingToken.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket();
            ____result.CorrelationId = __CorrelationId__;
            ____result.ThingToken = __ThingToken__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot, CorrelationId only; no strings, so the resolver is not used.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareCommitToThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // One slot holding CorrelationId as an unsigned integer.
            writer.WriteArrayHeader(1);
            writer.Write(value.CorrelationId);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // CorrelationId is set after construction and stays 0 for an empty array.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket();
            ____result.CorrelationId = __CorrelationId__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Four slots: CorrelationId, IsSuccess, ErrorString and MaxChunkSize (uint).
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareDataAckFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareDataAck>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareDataAck value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 CorrelationId, 1 IsSuccess, 2 ErrorString, 3 MaxChunkSize.
            writer.WriteArrayHeader(4);
            writer.Write(value.CorrelationId);
            // Written as a MessagePack boolean and read back with ReadBoolean.
            writer.Write(value.IsSuccess);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ErrorString, options);
            // MaxChunkSize is a uint and is read back with ReadUInt32.
            writer.Write(value.MaxChunkSize);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareDataAck Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            var __IsSuccess__ = default(bool);
            var __ErrorString__ = default(string);
            var __MaxChunkSize__ = default(uint);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    case 1:
                        __IsSuccess__ = reader.ReadBoolean();
                        break;
                    case 2:
                        __ErrorString__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __MaxChunkSize__ = reader.ReadUInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Absent slots leave IsSuccess false, ErrorString null and MaxChunkSize 0.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareDataAck();
            ____result.CorrelationId = __CorrelationId__;
            ____result.IsSuccess = __IsSuccess__;
            ____result.ErrorString = __ErrorString__;
            ____result.MaxChunkSize = __MaxChunkSize__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Same four-slot layout and field types as UpdateFirmwareDataAck, so bytes written by either
    /// formatter can be read by the other, although they produce different classes.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareDataAckToUserPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 CorrelationId, 1 IsSuccess, 2 ErrorString, 3 MaxChunkSize.
            writer.WriteArrayHeader(4);
            writer.Write(value.CorrelationId);
            writer.Write(value.IsSuccess);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ErrorString, options);
            writer.Write(value.MaxChunkSize);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            var __IsSuccess__ = default(bool);
            var __ErrorString__ = default(string);
            var __MaxChunkSize__ = default(uint);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    case 1:
                        __IsSuccess__ = reader.ReadBoolean();
                        break;
                    case 2:
                        __ErrorString__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __MaxChunkSize__ = reader.ReadUInt32();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Properties are assigned in slot order after construction.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket();
            ____result.CorrelationId = __CorrelationId__;
            ____result.IsSuccess = __IsSuccess__;
            ____result.ErrorString = __ErrorString__;
            ____result.MaxChunkSize = __MaxChunkSize__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Five slots: CorrelationId, ThingToken, PacketIndex (ushort), DataIndex (uint) and
    /// FirmwareData as a byte array.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareFromUserPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 CorrelationId, 1 ThingToken, 2 PacketIndex, 3 DataIndex, 4 FirmwareData.
            writer.WriteArrayHeader(5);
            writer.Write(value.CorrelationId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
            // PacketIndex is a ushort and DataIndex a uint, each read back with the matching
            // unsigned read.
            writer.Write(value.PacketIndex);
            writer.Write(value.DataIndex);
            // FirmwareData is written as one MessagePack binary value.
            writer.Write(value.FirmwareData);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            var __ThingToken__ = default(string);
            var __PacketIndex__ = default(ushort);
            var __DataIndex__ = default(uint);
            var __FirmwareData__ = default(byte[]);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    case 1:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __PacketIndex__ = reader.ReadUInt16();
                        break;
                    case 3:
                        __DataIndex__ = reader.ReadUInt32();
                        break;
                    case 4:
                        // ReadBytes returns the binary payload, or no sequence when slot 4 is nil.
                        // GetArrayFromNullableSequence turns that into a byte array, or null.
                        __FirmwareData__ = MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // FirmwareData stays null when slot 4 was nil or absent.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket();
            ____result.CorrelationId = __CorrelationId__;
            ____result.ThingToken = __ThingToken__;
            ____result.PacketIndex = __PacketIndex__;
            ____result.DataIndex = __DataIndex__;
            ____result.FirmwareData = __FirmwareData__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Firmware
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Five slots like the user-side data packet, but ThingToken is gone and DataLength (uint) sits
    /// before FirmwareData.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UpdateFirmwareToThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // No string fields, so there is no resolver lookup; every field is written directly by
            // the writer.
            writer.WriteArrayHeader(5);
            // Index 0 CorrelationId, 1 PacketIndex, 2 DataIndex, 3 DataLength, 4 FirmwareData.
            writer.Write(value.CorrelationId);
            writer.Write(value.PacketIndex);
            writer.Write(value.DataIndex);
            // DataLength is written as its own value and is not taken from FirmwareData's length,
            // so the two travel separately and nothing here checks that they agree.
            writer.Write(value.DataLength);
            writer.Write(value.FirmwareData);
        }

        public global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __CorrelationId__ = default(ushort);
            var __PacketIndex__ = default(ushort);
            var __DataIndex__ = default(uint);
            var __DataLength__ = default(uint);
            var __FirmwareData__ = default(byte[]);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __CorrelationId__ = reader.ReadUInt16();
                        break;
                    case 1:
                        __PacketIndex__ = reader.ReadUInt16();
                        break;
                    case 2:
                        __DataIndex__ = reader.ReadUInt32();
                        break;
                    case 3:
                        __DataLength__ = reader.ReadUInt32();
                        break;
                    case 4:
                        // Nil in slot 4 gives a null FirmwareData.
                        __FirmwareData__ = MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // All five properties are set from the locals, so absent slots become 0 or null.
            var ____result = new global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket();
            ____result.CorrelationId = __CorrelationId__;
            ____result.PacketIndex = __PacketIndex__;
            ____result.DataIndex = __DataIndex__;
            ____result.DataLength = __DataLength__;
            ____result.FirmwareData = __FirmwareData__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Four slots: the login result Type, two topic strings and CurrentTime.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ThingSessionCreateAckPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.ThingSessionCreateAckPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.ThingSessionCreateAckPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 Type, 1 ClientInServerOutTopic, 2 ClientOutServerInTopic, 3 CurrentTime.
            writer.WriteArrayHeader(4);
            // Type goes through the resolver's LoginResponseType formatter, which from this
            // resolver writes the value as a 32-bit integer.
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Enums.LoginResponseType>().Serialize(ref writer, value.Type, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientInServerOutTopic, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientOutServerInTopic, options);
            // DateTime goes through whatever formatter the resolver supplies for it; this file
            // defines none.
            formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.CurrentTime, options);
        }

        public global::Elmerio.Api.Login.ThingSessionCreateAckPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Type__ = default(global::Elmerio.Api.Enums.LoginResponseType);
            var __ClientInServerOutTopic__ = default(string);
            var __ClientOutServerInTopic__ = default(string);
            var __CurrentTime__ = default(global::System.DateTime);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Type__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Enums.LoginResponseType>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __ClientInServerOutTopic__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __ClientOutServerInTopic__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __CurrentTime__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Absent slots leave Type at its zero value and CurrentTime at default(DateTime).
            var ____result = new global::Elmerio.Api.Login.ThingSessionCreateAckPacket();
            ____result.Type = __Type__;
            ____result.ClientInServerOutTopic = __ClientInServerOutTopic__;
            ____result.ClientOutServerInTopic = __ClientOutServerInTopic__;
            ____result.CurrentTime = __CurrentTime__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Four slots: ThingToken, LoginToken, FirmwareVersion and the thing's node groups.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ThingSessionCreatePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.ThingSessionCreatePacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.ThingSessionCreatePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 ThingToken, 1 LoginToken, 2 FirmwareVersion, 3 NodeGroups.
            writer.WriteArrayHeader(4);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LoginToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FirmwareVersion, options);
            // NodeGroups is a list of ThingNodeGroup, each holding a sequence of PacketNode, so
            // reading it raises the depth by one at each level of nesting.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.ThingNodeGroup>>().Serialize(ref writer, value.NodeGroups, options);
        }

        public global::Elmerio.Api.Login.ThingSessionCreatePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ThingToken__ = default(string);
            var __LoginToken__ = default(string);
            var __FirmwareVersion__ = default(string);
            var __NodeGroups__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.ThingNodeGroup>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __LoginToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __FirmwareVersion__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __NodeGroups__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.ThingNodeGroup>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // NodeGroups stays null when slot 3 was nil or absent.
            var ____result = new global::Elmerio.Api.Login.ThingSessionCreatePacket();
            ____result.ThingToken = __ThingToken__;
            ____result.LoginToken = __LoginToken__;
            ____result.FirmwareVersion = __FirmwareVersion__;
            ____result.NodeGroups = __NodeGroups__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Eight slots passed to the constructor in the same order: Type, two topic strings,
    /// NodeGroups, CurrentTime, SessionToken, Username and DisplayName.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UserSessionCreateAckPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.UserSessionCreateAckPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.UserSessionCreateAckPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // The widest array in this file. Slot 3 is a list of NodeGroup and slot 4 a DateTime,
            // so this layout differs from the four-slot thing acknowledgement from slot 3 on.
            writer.WriteArrayHeader(8);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Enums.LoginResponseType>().Serialize(ref writer, value.Type, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientInServerOutTopic, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ClientOutServerInTopic, options);
            // Each NodeGroup is a four-slot array whose last slot is a sequence of PacketNode.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.NodeGroup>>().Serialize(ref writer, value.NodeGroups, options);
            formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.CurrentTime, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SessionToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Username, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DisplayName, options);
        }

        public global::Elmerio.Api.Login.UserSessionCreateAckPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A sender with fewer slots leaves the later fields at their defaults.
            var length = reader.ReadArrayHeader();
            var __Type__ = default(global::Elmerio.Api.Enums.LoginResponseType);
            var __ClientInServerOutTopic__ = default(string);
            var __ClientOutServerInTopic__ = default(string);
            var __NodeGroups__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.NodeGroup>);
            var __CurrentTime__ = default(global::System.DateTime);
            var __SessionToken__ = default(string);
            var __Username__ = default(string);
            var __DisplayName__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Type__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Enums.LoginResponseType>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __ClientInServerOutTopic__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __ClientOutServerInTopic__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __NodeGroups__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.Node.NodeGroup>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __CurrentTime__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        __SessionToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        __Username__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 7:
                        __DisplayName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A sender that wrote only the first five slots yields null SessionToken, Username and
            // DisplayName here.
            var ____result = new global::Elmerio.Api.Login.UserSessionCreateAckPacket(__Type__, __ClientInServerOutTopic__, __ClientOutServerInTopic__, __NodeGroups__, __CurrentTime__, __SessionToken__, __Username__, __DisplayName__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Five slots: ThingToken, LoginToken, Credential as a union, the subscription flag and
    /// HardwareId.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UserSessionCreatePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.UserSessionCreatePacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.UserSessionCreatePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 ThingToken, 1 LoginToken, 2 Credential, 3
            // NodeValueChangeSubscriptionEnabled, 4 HardwareId.
            writer.WriteArrayHeader(5);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.LoginToken, options);
            // Credential is written as a two-element union by IElmerioCredentialFormatter, or as
            // nil if it is null or not one of the four listed classes.
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.IElmerioCredential>().Serialize(ref writer, value.Credential, options);
            writer.Write(value.NodeValueChangeSubscriptionEnabled);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.HardwareId, options);
        }

        public global::Elmerio.Api.Login.UserSessionCreatePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return; the credential union steps the
            // depth again inside slot 2.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ThingToken__ = default(string);
            var __LoginToken__ = default(string);
            var __Credential__ = default(global::Elmerio.Api.Login.Credentials.IElmerioCredential);
            var __NodeValueChangeSubscriptionEnabled__ = default(bool);
            var __HardwareId__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __LoginToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        // Throws InvalidOperationException if slot 2 holds an array that does not
                        // have two elements.
                        __Credential__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.IElmerioCredential>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __NodeValueChangeSubscriptionEnabled__ = reader.ReadBoolean();
                        break;
                    case 4:
                        __HardwareId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Properties are set in slot order after construction, so an absent slot overwrites
            // with null or false.
            var ____result = new global::Elmerio.Api.Login.UserSessionCreatePacket();
            ____result.ThingToken = __ThingToken__;
            ____result.LoginToken = __LoginToken__;
            ____result.Credential = __Credential__;
            ____result.NodeValueChangeSubscriptionEnabled = __NodeValueChangeSubscriptionEnabled__;
            ____result.HardwareId = __HardwareId__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login.Credentials
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot holding Token, which goes to the constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class DeviceTokenCredentialFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.Credentials.DeviceTokenCredential>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.Credentials.DeviceTokenCredential value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // The body of key 3 in the credential union: a one-slot array.
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Token, options);
        }

        public global::Elmerio.Api.Login.Credentials.DeviceTokenCredential Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Token__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Token__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A missing slot passes a null Token to the constructor.
            var ____result = new global::Elmerio.Api.Login.Credentials.DeviceTokenCredential(__Token__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login.Credentials
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot holding SessionToken, which goes to the constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class SessionTokenCredentialFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.Credentials.SessionTokenCredential>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.Credentials.SessionTokenCredential value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // The body of key 1 in the credential union. For example, a token "abc" is written as
            // ["abc"] inside [1, ["abc"]].
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SessionToken, options);
        }

        public global::Elmerio.Api.Login.Credentials.SessionTokenCredential Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __SessionToken__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __SessionToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A missing slot passes a null SessionToken to the constructor.
            var ____result = new global::Elmerio.Api.Login.Credentials.SessionTokenCredential(__SessionToken__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login.Credentials
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Two slots: ProviderName, then Token.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ThirdPartyTokenCredentialFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // The body of key 2 in the credential union; index 0 ProviderName, index 1 Token.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ProviderName, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Token, options);
        }

        public global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ProviderName__ = default(string);
            var __Token__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ProviderName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Token__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Both values go to the constructor in slot order, as null where a slot was absent.
            var ____result = new global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential(__ProviderName__, __Token__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login.Credentials
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Two slots: Username, then Password, both written through the string formatter.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class UsernamePasswordCredentialFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // The body of key 0 in the credential union; index 0 Username, index 1 Password.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Username, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Password, options);
        }

        public global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Username__ = default(string);
            var __Password__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Username__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Password__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Both values go to the constructor in slot order, as null where a slot was absent.
            var ____result = new global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential(__Username__, __Password__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Login.Credentials
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Writes any of the four credential classes as [key, body], where the key names the class and
    /// the body is that class's own array. On read, the key selects the class formatter.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class IElmerioCredentialFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Login.Credentials.IElmerioCredential>
    {
        /// <summary>
        /// Maps an exact runtime type to a pair of (wire key, switch case). The two numbers are
        /// equal here, but Serialize writes Key and switches on Value, so either could change
        /// without the other.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>> typeToKeyAndJumpMap;
        /// <summary>
        /// Maps a wire key back to the switch case used by Deserialize.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<int, int> keyToJumpMap;

        public IElmerioCredentialFormatter()
        {
            // The library's RuntimeTypeHandle comparer makes lookups compare type handles.
            this.typeToKeyAndJumpMap = new global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>>(4, MessagePack.Internal.RuntimeTypeHandleEqualityComparer.Default)
            {
                { typeof(global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(0, 0) },
                { typeof(global::Elmerio.Api.Login.Credentials.SessionTokenCredential).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(1, 1) },
                { typeof(global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(2, 2) },
                { typeof(global::Elmerio.Api.Login.Credentials.DeviceTokenCredential).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(3, 3) },
            };
            
            this.keyToJumpMap = new global::System.Collections.Generic.Dictionary<int, int>(4)
            {
                { 0, 0 },
                { 1, 1 },
                { 2, 2 },
                { 3, 3 },
            };
        }

        #nullable disable

        /// <summary>
        /// Only the four listed classes are written. A null value, or any other type, writes nil,
        /// because the lookup uses the exact GetType() handle, and a subclass has its own handle.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Login.Credentials.IElmerioCredential value, MessagePackSerializerOptions options)
        {
            global::System.Collections.Generic.KeyValuePair<int, int> key;
            if (value != null && this.typeToKeyAndJumpMap.TryGetValue(value.GetType().TypeHandle, out key))
            {
                // For example, a SessionTokenCredential becomes [1, [token]]: the header, then key
                // 1, then the class's own one-slot array.
                writer.WriteArrayHeader(2);
                writer.Write(key.Key);

                // Switches on the case number, not the key, and casts to the concrete class so
                // that class's formatter writes the body.
                switch (key.Value)
                {
                    case 0: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential>().Serialize(ref writer, (global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential)value, options);
                        break;
                    case 1: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.SessionTokenCredential>().Serialize(ref writer, (global::Elmerio.Api.Login.Credentials.SessionTokenCredential)value, options);
                        break;
                    case 2: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential>().Serialize(ref writer, (global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential)value, options);
                        break;
                    case 3: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.DeviceTokenCredential>().Serialize(ref writer, (global::Elmerio.Api.Login.Credentials.DeviceTokenCredential)value, options);
                        break;
                    default:
                        break;
                }

                return;
            }
            else
            {
                // Null and unlisted types end here as a single nil, with no array around it.
                writer.WriteNil();
                return;
            }

        }
        

        /// <summary>
        /// Reads a nil as null. Otherwise it requires exactly two elements and throws
        /// InvalidOperationException for any other count.
        /// </summary>
        public global::Elmerio.Api.Login.Credentials.IElmerioCredential Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }
            
            // The header is checked before DepthStep, so a malformed union throws without raising
            // reader.Depth.
            if (reader.ReadArrayHeader() != 2)
            {
                throw new InvalidOperationException("Invalid Union data was detected. Type:global::Elmerio.Api.Login.Credentials.IElmerioCredential");
            }

            // Paired with the reader.Depth-- at the end, which runs for known and unknown keys
            // alike.
            options.Security.DepthStep(ref reader);

            // The same variable holds the wire key, then, after the lookup, the case number, or -1
            // for an unknown key.
            var key = reader.ReadInt32();
            if (!this.keyToJumpMap.TryGetValue(key, out key))
            {
                key = -1;
            }

            global::Elmerio.Api.Login.Credentials.IElmerioCredential result = default;
            switch (key)
            {
                // Each case reads the body with the concrete class's formatter and casts the
                // result to the interface.
                case 0: 
                    result = (global::Elmerio.Api.Login.Credentials.IElmerioCredential)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.UsernamePasswordCredential>().Deserialize(ref reader, options);
                    break;
                case 1: 
                    result = (global::Elmerio.Api.Login.Credentials.IElmerioCredential)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.SessionTokenCredential>().Deserialize(ref reader, options);
                    break;
                case 2: 
                    result = (global::Elmerio.Api.Login.Credentials.IElmerioCredential)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.ThirdPartyTokenCredential>().Deserialize(ref reader, options);
                    break;
                case 3: 
                    result = (global::Elmerio.Api.Login.Credentials.IElmerioCredential)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.Credentials.DeviceTokenCredential>().Deserialize(ref reader, options);
                    break;
                default:
                    // An unknown key skips the body and returns null rather than throwing, so an
                    // unfamiliar credential type reads as no credential.
                    reader.Skip();
                    break;
            }
            
            // Runs on every path past the header check, undoing DepthStep.
            reader.Depth--;
            return result;
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 618
#pragma warning restore 612
#pragma warning restore 414
#pragma warning restore 162
#pragma warning restore CS8981

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot, AllowedValues, which goes to the constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class EnumNodeAttributesFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Node.EnumNodeAttributes>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Node.EnumNodeAttributes value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // The allowed values are a list of union-typed values, and each element goes through
            // the IElmerioValue formatter.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Value.IElmerioValue>>().Serialize(ref writer, value.AllowedValues, options);
        }

        public global::Elmerio.Api.Node.EnumNodeAttributes Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __AllowedValues__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Value.IElmerioValue>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Each element is read through the resolver's IElmerioValue formatter; a
                        // nil slot gives a null list.
                        __AllowedValues__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Value.IElmerioValue>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // The constructor receives null when slot 0 was nil or absent.
            var ____result = new global::Elmerio.Api.Node.EnumNodeAttributes(__AllowedValues__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Four slots: ThingId, ThingToken, ThingName and Nodes, where Nodes is declared as
    /// IEnumerable&lt;PacketNode&gt;.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class NodeGroupFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Node.NodeGroup>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Node.NodeGroup value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 ThingId, 1 ThingToken, 2 ThingName, 3 Nodes.
            writer.WriteArrayHeader(4);
            writer.Write(value.ThingId);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingName, options);
            // The IEnumerable formatter writes the sequence as an array. On read, the caller gets
            // a collection typed only as IEnumerable, not the type originally passed in.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IEnumerable<global::Elmerio.Api.Node.PacketNode>>().Serialize(ref writer, value.Nodes, options);
        }

        public global::Elmerio.Api.Node.NodeGroup Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ThingId__ = default(int);
            var __ThingToken__ = default(string);
            var __ThingName__ = default(string);
            var __Nodes__ = default(global::System.Collections.Generic.IEnumerable<global::Elmerio.Api.Node.PacketNode>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ThingId__ = reader.ReadInt32();
                        break;
                    case 1:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __ThingName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        // Each PacketNode in the sequence is a seven-slot array with nested
                        // unions, so this slot holds the deepest data in the group.
                        __Nodes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IEnumerable<global::Elmerio.Api.Node.PacketNode>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // All four values go to the constructor in slot order.
            var ____result = new global::Elmerio.Api.Node.NodeGroup(__ThingId__, __ThingToken__, __ThingName__, __Nodes__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Seven slots: Name, Unit, Type, NodeAttributes, IsReadOnly, Value and Kind, all passed to the
    /// constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class PacketNodeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Node.PacketNode>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Node.PacketNode value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Unit, Type and Kind go through the integer enum formatters. NodeAttributes and Value
            // go through their own formatters, so one node can nest several levels.
            writer.WriteArrayHeader(7);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.ElmerioUnit>().Serialize(ref writer, value.Unit, options);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeType>().Serialize(ref writer, value.Type, options);
            // NodeAttributes is a union: [0, range body], [1, enum body], or nil.
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Node.INodeAttributes>().Serialize(ref writer, value.NodeAttributes, options);
            // IsReadOnly is a plain boolean at index 4.
            writer.Write(value.IsReadOnly);
            // Value at index 5 goes through the resolver's IElmerioValue formatter.
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Value.IElmerioValue>().Serialize(ref writer, value.Value, options);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeKind>().Serialize(ref writer, value.Kind, options);
        }

        public global::Elmerio.Api.Node.PacketNode Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Name__ = default(string);
            var __Unit__ = default(global::Elmerio.Node.ElmerioUnit);
            var __Type__ = default(global::Elmerio.Node.NodeType);
            var __NodeAttributes__ = default(global::Elmerio.Api.Node.INodeAttributes);
            var __IsReadOnly__ = default(bool);
            var __Value__ = default(global::Elmerio.Value.IElmerioValue);
            var __Kind__ = default(global::Elmerio.Node.NodeKind);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Name__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Unit__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.ElmerioUnit>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __Type__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeType>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        // Throws if slot 3 holds an array that does not have two elements; an
                        // unknown attribute key gives null.
                        __NodeAttributes__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.Node.INodeAttributes>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __IsReadOnly__ = reader.ReadBoolean();
                        break;
                    case 5:
                        __Value__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Value.IElmerioValue>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        __Kind__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeKind>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // The constructor arguments follow slot order. A node read from a five-slot array has
            // a null Value and a default Kind.
            var ____result = new global::Elmerio.Api.Node.PacketNode(__Name__, __Unit__, __Type__, __NodeAttributes__, __IsReadOnly__, __Value__, __Kind__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Node
{
    using global::System;
    using System.Runtime.CompilerServices;
    using global::MessagePack;

    /// <summary>
    /// Three slots, Minimum, Maximum and Step, each written by an ElmerioValueFormatter held in a
    /// field instead of being fetched from options.Resolver.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class RangeNodeAttributesFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Node.RangeNodeAttributes>
    {

        /// <summary>
        /// These instances are called directly, so these three fields use this formatter whatever
        /// resolver the options carry.
        /// </summary>
        private readonly global::Elmerio.Api.Helpers.ElmerioValueFormatter __MinimumCustomFormatter__ = new global::Elmerio.Api.Helpers.ElmerioValueFormatter();
        private readonly global::Elmerio.Api.Helpers.ElmerioValueFormatter __MaximumCustomFormatter__ = new global::Elmerio.Api.Helpers.ElmerioValueFormatter();
        private readonly global::Elmerio.Api.Helpers.ElmerioValueFormatter __StepCustomFormatter__ = new global::Elmerio.Api.Helpers.ElmerioValueFormatter();




        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Node.RangeNodeAttributes value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // No resolver variable here: the three field formatters are called directly, in slot
            // order.
            writer.WriteArrayHeader(3);
            __MinimumCustomFormatter__.Serialize(ref writer, value.Minimum, options);
            __MaximumCustomFormatter__.Serialize(ref writer, value.Maximum, options);
            __StepCustomFormatter__.Serialize(ref writer, value.Step, options);
        }

        public global::Elmerio.Api.Node.RangeNodeAttributes Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var __Minimum__ = default(global::Elmerio.Value.IElmerioValue);
            var __Maximum__ = default(global::Elmerio.Value.IElmerioValue);
            var __Step__ = default(global::Elmerio.Value.IElmerioValue);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // Each slot is read by its own field formatter, mirroring Serialize.
                        __Minimum__ = __MinimumCustomFormatter__.Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Maximum__ = __MaximumCustomFormatter__.Deserialize(ref reader, options);
                        break;
                    case 2:
                        __Step__ = __StepCustomFormatter__.Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Absent slots pass null values to the constructor.
            var ____result = new global::Elmerio.Api.Node.RangeNodeAttributes(__Minimum__, __Maximum__, __Step__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Three slots: ThingToken, ThingName and Nodes. Unlike NodeGroup there is no ThingId, so slot
    /// 0 is a string, not an int.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ThingNodeGroupFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Node.ThingNodeGroup>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Node.ThingNodeGroup value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 ThingToken, 1 ThingName, 2 Nodes.
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingToken, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingName, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IEnumerable<global::Elmerio.Api.Node.PacketNode>>().Serialize(ref writer, value.Nodes, options);
        }

        public global::Elmerio.Api.Node.ThingNodeGroup Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ThingToken__ = default(string);
            var __ThingName__ = default(string);
            var __Nodes__ = default(global::System.Collections.Generic.IEnumerable<global::Elmerio.Api.Node.PacketNode>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ThingToken__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __ThingName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __Nodes__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IEnumerable<global::Elmerio.Api.Node.PacketNode>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // All three values go to the constructor in slot order.
            var ____result = new global::Elmerio.Api.Node.ThingNodeGroup(__ThingToken__, __ThingName__, __Nodes__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Union formatter for node attributes: key 0 is RangeNodeAttributes and key 1 is
    /// EnumNodeAttributes.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class INodeAttributesFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Node.INodeAttributes>
    {
        /// <summary>
        /// Maps an exact runtime type to a pair of (wire key, switch case); both are 0 or 1 here.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>> typeToKeyAndJumpMap;
        /// <summary>
        /// Maps a wire key back to the switch case used by Deserialize.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<int, int> keyToJumpMap;

        public INodeAttributesFormatter()
        {
            this.typeToKeyAndJumpMap = new global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>>(2, MessagePack.Internal.RuntimeTypeHandleEqualityComparer.Default)
            {
                { typeof(global::Elmerio.Api.Node.RangeNodeAttributes).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(0, 0) },
                { typeof(global::Elmerio.Api.Node.EnumNodeAttributes).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(1, 1) },
            };
            
            this.keyToJumpMap = new global::System.Collections.Generic.Dictionary<int, int>(2)
            {
                { 0, 0 },
                { 1, 1 },
            };
        }

        #nullable disable

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Node.INodeAttributes value, MessagePackSerializerOptions options)
        {
            global::System.Collections.Generic.KeyValuePair<int, int> key;
            // Any other implementation, a subclass or null, is written as a single nil.
            if (value != null && this.typeToKeyAndJumpMap.TryGetValue(value.GetType().TypeHandle, out key))
            {
                // For example, a RangeNodeAttributes is written as [0, [min, max, step]].
                writer.WriteArrayHeader(2);
                writer.Write(key.Key);

                // Switches on the case number and casts to the concrete class before writing its
                // body.
                switch (key.Value)
                {
                    case 0: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Node.RangeNodeAttributes>().Serialize(ref writer, (global::Elmerio.Api.Node.RangeNodeAttributes)value, options);
                        break;
                    case 1: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Node.EnumNodeAttributes>().Serialize(ref writer, (global::Elmerio.Api.Node.EnumNodeAttributes)value, options);
                        break;
                    default:
                        break;
                }

                return;
            }
            else
            {
                writer.WriteNil();
                return;
            }

        }
        

        public global::Elmerio.Api.Node.INodeAttributes Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }
            
            // Any union that is not a two-element array throws; nil was already handled above.
            if (reader.ReadArrayHeader() != 2)
            {
                throw new InvalidOperationException("Invalid Union data was detected. Type:global::Elmerio.Api.Node.INodeAttributes");
            }

            // Paired with the reader.Depth-- at the end.
            options.Security.DepthStep(ref reader);

            var key = reader.ReadInt32();
            // Unknown keys become -1 and fall to the default branch.
            if (!this.keyToJumpMap.TryGetValue(key, out key))
            {
                key = -1;
            }

            global::Elmerio.Api.Node.INodeAttributes result = default;
            switch (key)
            {
                case 0: 
                    result = (global::Elmerio.Api.Node.INodeAttributes)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Node.RangeNodeAttributes>().Deserialize(ref reader, options);
                    break;
                case 1: 
                    result = (global::Elmerio.Api.Node.INodeAttributes)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Node.EnumNodeAttributes>().Deserialize(ref reader, options);
                    break;
                default:
                    // Skips the body of an unknown variant, so the reader stays aligned, and
                    // returns null.
                    reader.Skip();
                    break;
            }
            
            // Runs for known and unknown keys alike.
            reader.Depth--;
            return result;
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 618
#pragma warning restore 612
#pragma warning restore 414
#pragma warning restore 162
#pragma warning restore CS8981

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.NodeUpdates
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Two slots: ResultType as an integer enum, and ErrorMessage.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class DeviceNodeUpdateResultFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 ResultType, index 1 ErrorMessage.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType>().Serialize(ref writer, value.ResultType, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ErrorMessage, options);
        }

        public global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ResultType__ = default(global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType);
            var __ErrorMessage__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ResultType__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __ErrorMessage__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Both values go to the constructor; an absent ResultType slot gives the enum's zero
            // value.
            var ____result = new global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult(__ResultType__, __ErrorMessage__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.NodeUpdates
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Three slots: NodeId (itself a two-slot array), FunctionId (uint) and Arguments, a list of
    /// IElmerioValue.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class FunctionExecutionRequestItemFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Serialize(ref writer, value.NodeId, options);
            // FunctionId is a uint on both sides, read back with ReadUInt32.
            writer.Write(value.FunctionId);
            // Arguments is written through the list formatter, and each argument through the
            // IElmerioValue formatter.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Value.IElmerioValue>>().Serialize(ref writer, value.Arguments, options);
        }

        public global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __NodeId__ = default(global::Elmerio.Node.NodeId);
            var __FunctionId__ = default(uint);
            var __Arguments__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Value.IElmerioValue>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __NodeId__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __FunctionId__ = reader.ReadUInt32();
                        break;
                    case 2:
                        __Arguments__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Value.IElmerioValue>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // All three values go to the constructor in slot order.
            var ____result = new global::Elmerio.Api.NodeUpdates.FunctionExecutionRequestItem(__NodeId__, __FunctionId__, __Arguments__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.NodeUpdates
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Five slots: NodeId, FunctionId, IsSuccess, ReturnValue and ErrorMessage.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class FunctionExecutionResponseItemFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 NodeId, 1 FunctionId, 2 IsSuccess, 3 ReturnValue, 4 ErrorMessage.
            writer.WriteArrayHeader(5);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Serialize(ref writer, value.NodeId, options);
            writer.Write(value.FunctionId);
            writer.Write(value.IsSuccess);
            // ReturnValue goes through the resolver's IElmerioValue formatter.
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Value.IElmerioValue>().Serialize(ref writer, value.ReturnValue, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ErrorMessage, options);
        }

        public global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __NodeId__ = default(global::Elmerio.Node.NodeId);
            var __FunctionId__ = default(uint);
            var __IsSuccess__ = default(bool);
            var __ReturnValue__ = default(global::Elmerio.Value.IElmerioValue);
            var __ErrorMessage__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __NodeId__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __FunctionId__ = reader.ReadUInt32();
                        break;
                    case 2:
                        __IsSuccess__ = reader.ReadBoolean();
                        break;
                    case 3:
                        __ReturnValue__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Value.IElmerioValue>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __ErrorMessage__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // All five values go to the constructor in slot order.
            var ____result = new global::Elmerio.Api.NodeUpdates.FunctionExecutionResponseItem(__NodeId__, __FunctionId__, __IsSuccess__, __ReturnValue__, __ErrorMessage__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.NodeUpdates
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Two slots: NodeId, and a nested DeviceNodeUpdateResult array.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class NodeUpdateResulItemFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 NodeId, index 1 Result, each written by its own formatter.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Serialize(ref writer, value.NodeId, options);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult>().Serialize(ref writer, value.Result, options);
        }

        public global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __NodeId__ = default(global::Elmerio.Node.NodeId);
            var __Result__ = default(global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __NodeId__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Result__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResult>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A nil or absent Result slot passes null to the constructor.
            var ____result = new global::Elmerio.Api.NodeUpdates.NodeUpdateResulItem(__NodeId__, __Result__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.NodeUpdates
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Two slots: NodeId, then Value.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ValueUpdateItemFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.NodeUpdates.ValueUpdateItem>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.NodeUpdates.ValueUpdateItem value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // The value goes through the resolver's IElmerioValue formatter.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Serialize(ref writer, value.NodeId, options);
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Value.IElmerioValue>().Serialize(ref writer, value.Value, options);
        }

        public global::Elmerio.Api.NodeUpdates.ValueUpdateItem Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __NodeId__ = default(global::Elmerio.Node.NodeId);
            var __Value__ = default(global::Elmerio.Value.IElmerioValue);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __NodeId__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Node.NodeId>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Value__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Value.IElmerioValue>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Both values go to the constructor in slot order.
            var ____result = new global::Elmerio.Api.NodeUpdates.ValueUpdateItem(__NodeId__, __Value__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.NodeUpdates
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Writes the enum as its Int32 value and reads it back with a cast. There is no nil handling,
    /// because an enum is a value type and never null.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class DeviceNodeUpdateResultTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType>
    {

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType value, MessagePackSerializerOptions options)
        {
            // Writes the underlying number in the smallest integer form that fits it.
            writer.Write((Int32)value);
        }

        public global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The cast accepts any integer, so a number with no matching member still yields a
            // value of this enum type.
            return (global::Elmerio.Api.NodeUpdates.DeviceNodeUpdateResultType)reader.ReadInt32();
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ThingManagement
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot, Tag, which goes to the constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class AddThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ThingManagement.AddThingPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ThingManagement.AddThingPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 holds Tag.
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Tag, options);
        }

        public global::Elmerio.Api.ThingManagement.AddThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Tag__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Tag__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A missing slot passes a null Tag.
            var ____result = new global::Elmerio.Api.ThingManagement.AddThingPacket(__Tag__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ThingManagement
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot holding a PacketThing, which is itself a seven-slot array.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class AddThingResponsePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ThingManagement.AddThingResponsePacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ThingManagement.AddThingResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // A null Thing is written as nil by the PacketThing formatter.
            formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.PacketThing>().Serialize(ref writer, value.Thing, options);
        }

        public global::Elmerio.Api.ThingManagement.AddThingResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return; the nested PacketThing steps the
            // depth again.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Thing__ = default(global::Elmerio.Api.ThingManagement.PacketThing);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Thing__ = formatterResolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.PacketThing>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // The constructor receives null when slot 0 was nil or absent.
            var ____result = new global::Elmerio.Api.ThingManagement.AddThingResponsePacket(__Thing__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ThingManagement
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot, ThingTag, set as a property after construction.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class GetThingListPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ThingManagement.GetThingListPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ThingManagement.GetThingListPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // Index 0 holds ThingTag.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingTag, options);
        }

        public global::Elmerio.Api.ThingManagement.GetThingListPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ThingTag__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ThingTag__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // ThingTag is assigned from the local, so an empty array sets it to null.
            var ____result = new global::Elmerio.Api.ThingManagement.GetThingListPacket();
            ____result.ThingTag = __ThingTag__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ThingManagement
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot holding the list of PacketThing.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class GetThingListResponsePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ThingManagement.GetThingListResponsePacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ThingManagement.GetThingListResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // The list formatter writes the Things array, with each element as a seven-slot
            // PacketThing.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.ThingManagement.PacketThing>>().Serialize(ref writer, value.Things, options);
        }

        public global::Elmerio.Api.ThingManagement.GetThingListResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Things__ = default(global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.ThingManagement.PacketThing>);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Things__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.IReadOnlyList<global::Elmerio.Api.ThingManagement.PacketThing>>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A nil or absent list passes null to the constructor.
            var ____result = new global::Elmerio.Api.ThingManagement.GetThingListResponsePacket(__Things__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ThingManagement
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Seven slots: Id, Token, LastOnlineTime, Name, IsOnline, CreationTime and Tag.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class PacketThingFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ThingManagement.PacketThing>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ThingManagement.PacketThing value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 Id, 1 Token, 2 LastOnlineTime, 3 Name, 4 IsOnline, 5 CreationTime, 6 Tag.
            writer.WriteArrayHeader(7);
            writer.Write(value.Id);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Token, options);
            // LastOnlineTime is a nullable DateTime, and the nullable formatter writes nil when it
            // has no value. CreationTime at slot 5 is a plain DateTime.
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Serialize(ref writer, value.LastOnlineTime, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
            writer.Write(value.IsOnline);
            formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Serialize(ref writer, value.CreationTime, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Tag, options);
        }

        public global::Elmerio.Api.ThingManagement.PacketThing Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Id__ = default(int);
            var __Token__ = default(string);
            var __LastOnlineTime__ = default(global::System.Nullable<global::System.DateTime>);
            var __Name__ = default(string);
            var __IsOnline__ = default(bool);
            var __CreationTime__ = default(global::System.DateTime);
            var __Tag__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Id__ = reader.ReadInt32();
                        break;
                    case 1:
                        __Token__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __LastOnlineTime__ = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::System.DateTime>>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __Name__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __IsOnline__ = reader.ReadBoolean();
                        break;
                    case 5:
                        __CreationTime__ = formatterResolver.GetFormatterWithVerify<global::System.DateTime>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        __Tag__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // All seven values go to the constructor in slot order.
            var ____result = new global::Elmerio.Api.ThingManagement.PacketThing(__Id__, __Token__, __LastOnlineTime__, __Name__, __IsOnline__, __CreationTime__, __Tag__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ThingManagement
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot, Token, which goes to the constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class RemoveThingPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ThingManagement.RemoveThingPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ThingManagement.RemoveThingPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 holds Token.
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Token, options);
        }

        public global::Elmerio.Api.ThingManagement.RemoveThingPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Token__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Token__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A missing slot passes a null Token.
            var ____result = new global::Elmerio.Api.ThingManagement.RemoveThingPacket(__Token__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ThingManagement
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// The same one-string layout as RemoveThingPacket; the union key tells them apart.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class RemoveThingResponsePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 holds Token.
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Token, options);
        }

        public global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Token__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Token__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // A missing slot passes a null Token.
            var ____result = new global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket(__Token__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ZeroConfiguration
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Unlike the array formatters, this writes a two-entry map keyed by strings, so the reader
    /// matches fields by key and ignores their order.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class PacketWifiNetworkFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork>
    {

        // PacketWifiNetwork
        private static global::System.ReadOnlySpan<byte> GetSpan_Name() => new byte[] { 164, 110, 97, 109, 101 };
        /// <summary>
        /// Fixed bytes written verbatim as the key before Password; the case 8 branch of
        /// Deserialize recognizes the same key.
        /// </summary>
        private static global::System.ReadOnlySpan<byte> GetSpan_Password() => new byte[] { 168, 112, 97, 115, 115, 119, 111, 114, 100 };

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Map header of 2. Each WriteRaw writes a stored key and the next call writes its
            // value, so each key and value line must stay together.
            writer.WriteMapHeader(2);
            writer.WriteRaw(GetSpan_Name());
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
            writer.WriteRaw(GetSpan_Password());
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Password, options);
        }

        public global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // length counts key/value pairs; each iteration reads one key, then either its value
            // or a skip.
            var length = reader.ReadMapHeader();
            // Created before the loop and filled key by key, so keys that never appear keep
            // whatever the parameterless constructor set.
            var ____result = new global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork();

            for (int i = 0; i < length; i++)
            {
                // Reads the key's bytes as a span, without building a string.
                var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
                // Keys are first sorted by byte length; only lengths 4 and 8 can match a field
                // here.
                switch (stringKey.Length)
                {
                    default:
                    // Unknown keys, and keys of a known length with different content, land here:
                    // the value is skipped and the loop goes on to the next pair.
                    FAIL:
                        reader.Skip();
                        continue;
                    case 4:
                        // GetKey packs the key's bytes into a ulong, which is compared with a
                        // fixed constant; any mismatch jumps to FAIL.
                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 1701667182UL) { goto FAIL; }

                        ____result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 8:
                        // The same check for the eight-byte key that sets Password.
                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 7237970109966541168UL) { goto FAIL; }

                        ____result.Password = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                }
            }

            // Paired with the DepthStep above; a nil input returns before either of them.
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ZeroConfiguration
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// A field-less packet: an empty array on write, then a skip and a new instance on read.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ZeroConfigurationDeviceInfoRequestPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The header alone marks the request as present.
            writer.WriteArrayHeader(0);
        }

        public global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Any non-nil value is consumed whole and ignored.
            reader.Skip();
            var ____result = new global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket();

            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ZeroConfiguration
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// One slot, DefaultName, set as a property after construction.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ZeroConfigurationDeviceInfoResponsePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 holds DefaultName.
            writer.WriteArrayHeader(1);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DefaultName, options);
        }

        public global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __DefaultName__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __DefaultName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // DefaultName is assigned from the local, so an empty array sets it to null.
            var ____result = new global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket();
            ____result.DefaultName = __DefaultName__;
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ZeroConfiguration
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// A five-entry map keyed by strings: ThingName, Token, ApiServer, ApiPort and WifiNetworks.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ZeroConfigurationPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket>
    {

        // ZeroConfigurationPacket
        private static global::System.ReadOnlySpan<byte> GetSpan_ThingName() => new byte[] { 170, 116, 104, 105, 110, 103, 95, 110, 97, 109, 101 };
        private static global::System.ReadOnlySpan<byte> GetSpan_Token() => new byte[] { 165, 116, 111, 107, 101, 110 };
        private static global::System.ReadOnlySpan<byte> GetSpan_ApiServer() => new byte[] { 170, 97, 112, 105, 95, 115, 101, 114, 118, 101, 114 };
        private static global::System.ReadOnlySpan<byte> GetSpan_ApiPort() => new byte[] { 168, 97, 112, 105, 95, 112, 111, 114, 116 };
        private static global::System.ReadOnlySpan<byte> GetSpan_WifiNetworks() => new byte[] { 173, 119, 105, 102, 105, 95, 110, 101, 116, 119, 111, 114, 107, 115 };

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Five pairs, written in a fixed order; the reader does not depend on that order.
            writer.WriteMapHeader(5);
            writer.WriteRaw(GetSpan_ThingName());
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ThingName, options);
            writer.WriteRaw(GetSpan_Token());
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Token, options);
            writer.WriteRaw(GetSpan_ApiServer());
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ApiServer, options);
            writer.WriteRaw(GetSpan_ApiPort());
            // ApiPort is an int, read back with ReadInt32.
            writer.Write(value.ApiPort);
            writer.WriteRaw(GetSpan_WifiNetworks());
            // WifiNetworks is a List, written through the resolver's list formatter, whose
            // elements use the map-shaped PacketWifiNetwork formatter.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork>>().Serialize(ref writer, value.WifiNetworks, options);
        }

        public global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadMapHeader();
            // Keys missing from the map leave the matching properties as the parameterless
            // constructor set them.
            var ____result = new global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket();

            for (int i = 0; i < length; i++)
            {
                var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
                // The case bodies group keys by length: 5 for Token, 8 for ApiPort, 10 for both
                // ThingName and ApiServer, and 13 for WifiNetworks.
                switch (stringKey.Length)
                {
                    default:
                    FAIL:
                        reader.Skip();
                        continue;
                    case 5:
                        // Compares the packed key with a constant; a mismatch skips the value.
                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 474147942260UL) { goto FAIL; }

                        ____result.Token = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 8:
                        // On a match, the value is read as ApiPort with ReadInt32.
                        if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) != 8390891584172421217UL) { goto FAIL; }

                        ____result.ApiPort = reader.ReadInt32();
                        break;
                    case 10:
                        // ThingName and ApiServer share length 10, so the ulong from GetKey picks
                        // one of them, and the rest of the key is then compared byte by byte.
                        switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
                        {
                            default:
                                goto FAIL;
                            case 7020653766955853940UL:
                                // GetKey takes stringKey by ref, and the remaining bytes are
                                // compared with the stored sequence from position 1 + 8, which
                                // leaves the last 2 of its 11 bytes.
                                if (global::System.MemoryExtensions.SequenceEqual<byte>(stringKey, GetSpan_ThingName().Slice(1 + 8)) == false) { goto FAIL; }

                                ____result.ThingName = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                // continue moves straight to the next map pair. In C#, each branch
                                // of this inner switch must end in a jump, because the outer case
                                // 10 cannot fall through into case 13.
                                continue;
                            case 8534995790016901217UL:
                                // The same tail check as for ThingName, against the ApiServer
                                // bytes.
                                if (global::System.MemoryExtensions.SequenceEqual<byte>(stringKey, GetSpan_ApiServer().Slice(1 + 8)) == false) { goto FAIL; }

                                ____result.ApiServer = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                continue;
                        }

                    case 13:
                        // There is no GetKey step for length 13: the whole key is compared against
                        // the stored 14 bytes without their first, which is 13 bytes.
                        if (global::System.MemoryExtensions.SequenceEqual<byte>(stringKey, GetSpan_WifiNetworks().Slice(1)) == false) { goto FAIL; }

                        ____result.WifiNetworks = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::Elmerio.Api.ZeroConfiguration.PacketWifiNetwork>>().Deserialize(ref reader, options);
                        break;
                }
            }

            // Paired with the DepthStep above.
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.ZeroConfiguration
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// A field-less packet: an empty array on write, then a skip and a new instance on read.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ZeroConfigurationResponsePacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The header alone marks the response as present.
            writer.WriteArrayHeader(0);
        }

        public global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Any non-nil value is consumed whole and ignored.
            reader.Skip();
            var ____result = new global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket();

            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api.Enums
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Writes LoginResponseType as its Int32 value and reads it back with a cast; there is no nil
    /// handling for this value type.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class LoginResponseTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.Enums.LoginResponseType>
    {

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.Enums.LoginResponseType value, MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
        }

        public global::Elmerio.Api.Enums.LoginResponseType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Any integer is accepted, including numbers that match no member of the enum.
            return (global::Elmerio.Api.Enums.LoginResponseType)reader.ReadInt32();
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Api
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Top-level union for every packet class. It writes [key, body] with keys 0 to 32, and on read
    /// uses the key to choose the class formatter.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class IPacketFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Api.IPacket>
    {
        /// <summary>
        /// 33 entries, one per packet class. The key is what goes on the wire, so renumbering an
        /// entry changes the format for every reader.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>> typeToKeyAndJumpMap;
        /// <summary>
        /// Maps a wire key back to the switch case, for keys 0 to 32.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<int, int> keyToJumpMap;

        public IPacketFormatter()
        {
            // Capacity 33 matches the number of packet classes listed.
            this.typeToKeyAndJumpMap = new global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>>(33, MessagePack.Internal.RuntimeTypeHandleEqualityComparer.Default)
            {
                { typeof(global::Elmerio.Api.HeartbeatPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(0, 0) },
                { typeof(global::Elmerio.Api.UpdateNodesFromThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(1, 1) },
                { typeof(global::Elmerio.Api.UpdateNodesFromUserAck).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(2, 2) },
                { typeof(global::Elmerio.Api.UpdateNodesFromUserPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(3, 3) },
                { typeof(global::Elmerio.Api.AckToThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(4, 4) },
                { typeof(global::Elmerio.Api.Login.UserSessionCreateAckPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(5, 5) },
                { typeof(global::Elmerio.Api.UpdateClientNodeSubscriptionPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(6, 6) },
                { typeof(global::Elmerio.Api.Login.ThingSessionCreatePacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(7, 7) },
                { typeof(global::Elmerio.Api.Login.UserSessionCreatePacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(8, 8) },
                { typeof(global::Elmerio.Api.Login.ThingSessionCreateAckPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(9, 9) },
                { typeof(global::Elmerio.Api.ClientReceivedSessionCreateAckPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(10, 10) },
                { typeof(global::Elmerio.Api.ThingManagement.AddThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(11, 11) },
                { typeof(global::Elmerio.Api.ThingManagement.AddThingResponsePacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(12, 12) },
                { typeof(global::Elmerio.Api.ThingManagement.GetThingListPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(13, 13) },
                { typeof(global::Elmerio.Api.ThingManagement.GetThingListResponsePacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(14, 14) },
                { typeof(global::Elmerio.Api.ThingManagement.RemoveThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(15, 15) },
                { typeof(global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(16, 16) },
                { typeof(global::Elmerio.Api.LogoutPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(17, 17) },
                { typeof(global::Elmerio.Api.ProtocolViolationPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(18, 18) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(19, 19) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(20, 20) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareDataAck).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(21, 21) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(22, 22) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(23, 23) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(24, 24) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(25, 25) },
                { typeof(global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(26, 26) },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(27, 27) },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(28, 28) },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(29, 29) },
                { typeof(global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(30, 30) },
                { typeof(global::Elmerio.Api.UpdateThingPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(31, 31) },
                { typeof(global::Elmerio.Api.UpdateThingAckPacket).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(32, 32) },
            };
            
            this.keyToJumpMap = new global::System.Collections.Generic.Dictionary<int, int>(33)
            {
                { 0, 0 },
                { 1, 1 },
                { 2, 2 },
                { 3, 3 },
                { 4, 4 },
                { 5, 5 },
                { 6, 6 },
                { 7, 7 },
                { 8, 8 },
                { 9, 9 },
                { 10, 10 },
                { 11, 11 },
                { 12, 12 },
                { 13, 13 },
                { 14, 14 },
                { 15, 15 },
                { 16, 16 },
                { 17, 17 },
                { 18, 18 },
                { 19, 19 },
                { 20, 20 },
                { 21, 21 },
                { 22, 22 },
                { 23, 23 },
                { 24, 24 },
                { 25, 25 },
                { 26, 26 },
                { 27, 27 },
                { 28, 28 },
                { 29, 29 },
                { 30, 30 },
                { 31, 31 },
                { 32, 32 },
            };
        }

        #nullable disable

        /// <summary>
        /// For example, a HeartbeatPacket with HeartbeatNumber 7 is written as [0, [7]], and an
        /// UpdateThingAckPacket with PacketId 5 as [32, [5]].
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Api.IPacket value, MessagePackSerializerOptions options)
        {
            global::System.Collections.Generic.KeyValuePair<int, int> key;
            // A null packet, or any class not in the map, including a subclass of a listed one, is
            // written as nil instead of a tagged array.
            if (value != null && this.typeToKeyAndJumpMap.TryGetValue(value.GetType().TypeHandle, out key))
            {
                // Two elements: the key, then the body written by the concrete class's formatter.
                writer.WriteArrayHeader(2);
                writer.Write(key.Key);

                // Switches on the case number; each branch casts to its class and writes that
                // class's body.
                switch (key.Value)
                {
                    case 0: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.HeartbeatPacket>().Serialize(ref writer, (global::Elmerio.Api.HeartbeatPacket)value, options);
                        break;
                    case 1: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateNodesFromThingPacket>().Serialize(ref writer, (global::Elmerio.Api.UpdateNodesFromThingPacket)value, options);
                        break;
                    case 2: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateNodesFromUserAck>().Serialize(ref writer, (global::Elmerio.Api.UpdateNodesFromUserAck)value, options);
                        break;
                    case 3: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateNodesFromUserPacket>().Serialize(ref writer, (global::Elmerio.Api.UpdateNodesFromUserPacket)value, options);
                        break;
                    case 4: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.AckToThingPacket>().Serialize(ref writer, (global::Elmerio.Api.AckToThingPacket)value, options);
                        break;
                    case 5: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.UserSessionCreateAckPacket>().Serialize(ref writer, (global::Elmerio.Api.Login.UserSessionCreateAckPacket)value, options);
                        break;
                    case 6: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateClientNodeSubscriptionPacket>().Serialize(ref writer, (global::Elmerio.Api.UpdateClientNodeSubscriptionPacket)value, options);
                        break;
                    case 7: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.ThingSessionCreatePacket>().Serialize(ref writer, (global::Elmerio.Api.Login.ThingSessionCreatePacket)value, options);
                        break;
                    case 8: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.UserSessionCreatePacket>().Serialize(ref writer, (global::Elmerio.Api.Login.UserSessionCreatePacket)value, options);
                        break;
                    case 9: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.ThingSessionCreateAckPacket>().Serialize(ref writer, (global::Elmerio.Api.Login.ThingSessionCreateAckPacket)value, options);
                        break;
                    case 10: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ClientReceivedSessionCreateAckPacket>().Serialize(ref writer, (global::Elmerio.Api.ClientReceivedSessionCreateAckPacket)value, options);
                        break;
                    case 11: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.AddThingPacket>().Serialize(ref writer, (global::Elmerio.Api.ThingManagement.AddThingPacket)value, options);
                        break;
                    case 12: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.AddThingResponsePacket>().Serialize(ref writer, (global::Elmerio.Api.ThingManagement.AddThingResponsePacket)value, options);
                        break;
                    case 13: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.GetThingListPacket>().Serialize(ref writer, (global::Elmerio.Api.ThingManagement.GetThingListPacket)value, options);
                        break;
                    case 14: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.GetThingListResponsePacket>().Serialize(ref writer, (global::Elmerio.Api.ThingManagement.GetThingListResponsePacket)value, options);
                        break;
                    case 15: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.RemoveThingPacket>().Serialize(ref writer, (global::Elmerio.Api.ThingManagement.RemoveThingPacket)value, options);
                        break;
                    case 16: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket>().Serialize(ref writer, (global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket)value, options);
                        break;
                    case 17: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.LogoutPacket>().Serialize(ref writer, (global::Elmerio.Api.LogoutPacket)value, options);
                        break;
                    case 18: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ProtocolViolationPacket>().Serialize(ref writer, (global::Elmerio.Api.ProtocolViolationPacket)value, options);
                        break;
                    case 19: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket)value, options);
                        break;
                    case 20: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket)value, options);
                        break;
                    case 21: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareDataAck>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareDataAck)value, options);
                        break;
                    case 22: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket)value, options);
                        break;
                    case 23: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket)value, options);
                        break;
                    case 24: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket)value, options);
                        break;
                    case 25: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket)value, options);
                        break;
                    case 26: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket>().Serialize(ref writer, (global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket)value, options);
                        break;
                    case 27: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket>().Serialize(ref writer, (global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket)value, options);
                        break;
                    case 28: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket>().Serialize(ref writer, (global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket)value, options);
                        break;
                    case 29: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket>().Serialize(ref writer, (global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket)value, options);
                        break;
                    case 30: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket>().Serialize(ref writer, (global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket)value, options);
                        break;
                    case 31: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateThingPacket>().Serialize(ref writer, (global::Elmerio.Api.UpdateThingPacket)value, options);
                        break;
                    case 32: 
                        options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateThingAckPacket>().Serialize(ref writer, (global::Elmerio.Api.UpdateThingAckPacket)value, options);
                        break;
                    default:
                        break;
                }

                return;
            }
            else
            {
                // Untagged nil, which Deserialize reads back as null.
                writer.WriteNil();
                return;
            }

        }
        

        /// <summary>
        /// Reads a tagged packet. A key outside 0 to 32 skips the body and yields null, so a
        /// non-nil input can still give a null packet.
        /// </summary>
        public global::Elmerio.Api.IPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }
            
            // Any union that is not a two-element array throws InvalidOperationException.
            if (reader.ReadArrayHeader() != 2)
            {
                throw new InvalidOperationException("Invalid Union data was detected. Type:global::Elmerio.Api.IPacket");
            }

            // Paired with the reader.Depth-- at the end; each packet body steps the depth again.
            options.Security.DepthStep(ref reader);

            // Reused: the wire key first, then the case number, or -1 when the key is unknown.
            var key = reader.ReadInt32();
            if (!this.keyToJumpMap.TryGetValue(key, out key))
            {
                key = -1;
            }

            global::Elmerio.Api.IPacket result = default;
            switch (key)
            {
                // Each case reads the body with the class formatter and casts the result to
                // IPacket.
                case 0: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.HeartbeatPacket>().Deserialize(ref reader, options);
                    break;
                case 1: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateNodesFromThingPacket>().Deserialize(ref reader, options);
                    break;
                case 2: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateNodesFromUserAck>().Deserialize(ref reader, options);
                    break;
                case 3: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateNodesFromUserPacket>().Deserialize(ref reader, options);
                    break;
                case 4: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.AckToThingPacket>().Deserialize(ref reader, options);
                    break;
                case 5: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.UserSessionCreateAckPacket>().Deserialize(ref reader, options);
                    break;
                case 6: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateClientNodeSubscriptionPacket>().Deserialize(ref reader, options);
                    break;
                case 7: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.ThingSessionCreatePacket>().Deserialize(ref reader, options);
                    break;
                case 8: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.UserSessionCreatePacket>().Deserialize(ref reader, options);
                    break;
                case 9: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Login.ThingSessionCreateAckPacket>().Deserialize(ref reader, options);
                    break;
                case 10: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ClientReceivedSessionCreateAckPacket>().Deserialize(ref reader, options);
                    break;
                case 11: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.AddThingPacket>().Deserialize(ref reader, options);
                    break;
                case 12: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.AddThingResponsePacket>().Deserialize(ref reader, options);
                    break;
                case 13: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.GetThingListPacket>().Deserialize(ref reader, options);
                    break;
                case 14: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.GetThingListResponsePacket>().Deserialize(ref reader, options);
                    break;
                case 15: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.RemoveThingPacket>().Deserialize(ref reader, options);
                    break;
                case 16: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ThingManagement.RemoveThingResponsePacket>().Deserialize(ref reader, options);
                    break;
                case 17: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.LogoutPacket>().Deserialize(ref reader, options);
                    break;
                case 18: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ProtocolViolationPacket>().Deserialize(ref reader, options);
                    break;
                case 19: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareFromUserPacket>().Deserialize(ref reader, options);
                    break;
                case 20: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareToThingPacket>().Deserialize(ref reader, options);
                    break;
                case 21: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareDataAck>().Deserialize(ref reader, options);
                    break;
                case 22: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareDataAckToUserPacket>().Deserialize(ref reader, options);
                    break;
                case 23: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareCommitFromUserPacket>().Deserialize(ref reader, options);
                    break;
                case 24: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareCommitToThingPacket>().Deserialize(ref reader, options);
                    break;
                case 25: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareBeginFromUserPacket>().Deserialize(ref reader, options);
                    break;
                case 26: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.Firmware.UpdateFirmwareBeginToThingPacket>().Deserialize(ref reader, options);
                    break;
                case 27: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationPacket>().Deserialize(ref reader, options);
                    break;
                case 28: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationResponsePacket>().Deserialize(ref reader, options);
                    break;
                case 29: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoRequestPacket>().Deserialize(ref reader, options);
                    break;
                case 30: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.ZeroConfiguration.ZeroConfigurationDeviceInfoResponsePacket>().Deserialize(ref reader, options);
                    break;
                case 31: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateThingPacket>().Deserialize(ref reader, options);
                    break;
                case 32: 
                    result = (global::Elmerio.Api.IPacket)options.Resolver.GetFormatterWithVerify<global::Elmerio.Api.UpdateThingAckPacket>().Deserialize(ref reader, options);
                    break;
                default:
                    // Unknown packet keys skip their body so that the next value in the stream can
                    // still be read.
                    reader.Skip();
                    break;
            }
            
            // Runs for known and unknown keys alike.
            reader.Depth--;
            return result;
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 618
#pragma warning restore 612
#pragma warning restore 414
#pragma warning restore 162
#pragma warning restore CS8981

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Two slots: DeviceId, then NodeName, both passed to the constructor. NodeId appears inside
    /// many update items and lists.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class NodeIdFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Node.NodeId>
    {


        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Node.NodeId value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Index 0 DeviceId, index 1 NodeName.
            writer.WriteArrayHeader(2);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.DeviceId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.NodeName, options);
        }

        public global::Elmerio.Node.NodeId Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }


            // Paired with the reader.Depth-- before the return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __DeviceId__ = default(string);
            var __NodeName__ = default(string);
            

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __DeviceId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __NodeName__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Absent slots pass null strings to the constructor.
            var ____result = new global::Elmerio.Node.NodeId(__DeviceId__, __NodeName__);
            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Writes NodeKind as its Int32 value and reads it back with a cast; there is no nil handling
    /// for this value type.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class NodeKindFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Node.NodeKind>
    {

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Node.NodeKind value, MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
        }

        public global::Elmerio.Node.NodeKind Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Any integer is accepted, including numbers that match no member.
            return (global::Elmerio.Node.NodeKind)reader.ReadInt32();
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Writes NodeType as its Int32 value and reads it back with a cast; there is no nil handling
    /// for this value type.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class NodeTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Node.NodeType>
    {

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Node.NodeType value, MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
        }

        public global::Elmerio.Node.NodeType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Any integer is accepted, including numbers that match no member.
            return (global::Elmerio.Node.NodeType)reader.ReadInt32();
        }
    }
}

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 162
#pragma warning disable CS8981

namespace Elmerio.Node
{
    using global::System;
    using global::MessagePack;

    /// <summary>
    /// Writes ElmerioUnit as its Int32 value and reads it back with a cast; there is no nil
    /// handling for this value type.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal sealed class ElmerioUnitFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Elmerio.Node.ElmerioUnit>
    {

        public void Serialize(ref MessagePackWriter writer, global::Elmerio.Node.ElmerioUnit value, MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
        }

        public global::Elmerio.Node.ElmerioUnit Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Any integer is accepted, including numbers that match no member.
            return (global::Elmerio.Node.ElmerioUnit)reader.ReadInt32();
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 618
#pragma warning restore 612
#pragma warning restore 414
#pragma warning restore 162
#pragma warning restore CS8981
