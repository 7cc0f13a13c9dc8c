/*
 * Defines request and response packets for managing things: adding one under a tag, listing things
 * with an optional tag filter, and removing one by token. Also defines PacketThing, the immutable
 * record that describes a thing inside those responses. The add response returns a single
 * PacketThing, the list response returns a list of them, and the removal response carries a token.
 * Every ToString here prints only the packet type, except for the list request and list response,
 * which add the filter or the count.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using Elmerio.Api.Enums;

namespace Elmerio.Api.ThingManagement
{

    [MessagePackObject]
    public class AddThingPacket : IPacket
    {
        public AddThingPacket(string tag)
        {
            Tag = tag;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.AddThingPacket;

        [Key(0)]
        public string Tag { get; }

        public override string ToString()
        {
            return $"{PacketType}"; 
        }
    }

    [MessagePackObject]
    public class AddThingResponsePacket : IPacket
    {
        public AddThingResponsePacket(PacketThing thing)
        {
            Thing = thing;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.AddThingResponse;

        [Key(0)]
        public PacketThing Thing { get; }

        public override string ToString()
        {
            return $"{PacketType}";
        }

    }

    [MessagePackObject]
    public class GetThingListPacket : IPacket
    {
        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.GetThingList;

        /// <summary>
        /// Settable and nullable. ToString treats null as no filter and omits the "tag filter"
        /// part.
        /// </summary>
        [Key(0)]
        public string ThingTag { get; set; }

        public override string ToString()
        {
            return ThingTag == null ? $"{PacketType}" : $"{PacketType} tag filter = {ThingTag}";
        }
    }

    [MessagePackObject]
    public class GetThingListResponsePacket : IPacket
    {
        public GetThingListResponsePacket(IReadOnlyList<PacketThing> things)
        {
            Things = things;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.GetThingListResponse;

        [Key(0)]
        public IReadOnlyList<PacketThing> Things { get; }

        public override string ToString()
        {
            // Uses a null-conditional Count: a null list prints "GetThingListResponse things: "
            // with nothing after it, while an empty list prints 0.
            return $"{PacketType} things: {Things?.Count}";
        }

    }

    [MessagePackObject]
    public class PacketThing
    {
        public PacketThing(
            int id,
            string token,
            DateTime? lastOnlineTime, 
            string name, 
            bool isOnline, 
            DateTime creationTime,
            string tag)
        {
            Id = id;
            Token = token;
            LastOnlineTime = lastOnlineTime;
            Name = name;
            IsOnline = isOnline;
            CreationTime = creationTime;
            Tag = tag;
        }

        [Key(0)]
        public int Id { get; }

        [Key(1)]
        public string Token { get; }

        /// <summary>
        /// Nullable, so a thing can be described without a last online time. CreationTime, a plain
        /// DateTime, always has a value.
        /// </summary>
        [Key(2)]
        public DateTime? LastOnlineTime { get; }

        [Key(3)]
        public string Name { get; }

        [Key(4)]
        public bool IsOnline { get; }

        [Key(5)]
        public DateTime CreationTime { get; }

        [Key(6)]
        public string Tag { get; }
    }

    [MessagePackObject]
    public class RemoveThingPacket : IPacket
    {
        public RemoveThingPacket(string token)
        {
            Token = token;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.RemoveThing;

        [Key(0)]
        public string Token { get; }

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }

    [MessagePackObject]
    public class RemoveThingResponsePacket : IPacket
    {
        public RemoveThingResponsePacket(string token)
        {
            Token = token;
        }

        [IgnoreMember]
        public ElmerioPacketType PacketType => ElmerioPacketType.RemoveThingResponse;

        [Key(0)]
        public string Token { get; }

        public override string ToString()
        {
            return $"{PacketType}";
        }
    }
}
