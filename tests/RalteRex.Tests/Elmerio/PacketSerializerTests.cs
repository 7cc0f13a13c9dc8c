/*
 * Round-trips three packet kinds through NewPacketSerializer, with compression on in both
 * directions: a session-create acknowledgement carrying one node group with a range node and an
 * enum settings node, a session-create request with a username/password credential, and a node
 * update from a user. Each packet is serialized, deserialized, checked to come back as its own
 * type, and compared field by field, including the node attribute subtypes and typed values.
 */
using Elmerio.Api;
using Elmerio.Api.Enums;
using Elmerio.Api.Login;
using Elmerio.Api.Login.Credentials;
using Elmerio.Api.Node;
using Elmerio.Api.NodeUpdates;
using Elmerio.Node;
using Elmerio.Serialization;
using Elmerio.Value;
using Elmerio.Value.SimpleTypes;

namespace RalteRex.Tests.Elmerio;

public class PacketSerializerTests
{
    private readonly NewPacketSerializer _serializer = new();

    /// <summary>
    /// Assert.IsType both checks the exact runtime type and casts to it. The compress flag is the
    /// same on both sides.
    /// </summary>
    private T RoundTrip<T>(IPacket packet) =>
        Assert.IsType<T>(_serializer.DeserializePacket(_serializer.SerializePacket(packet, compress: true), compress: true));

    [Fact]
    public void PacketsKeepTheirContentThroughTheCompressedWireFormat()
    {
        // Range node "level": percent, 0 to 100 in steps of 5, current value 40, writable, of
        // Normal kind.
        var range = new PacketNode("level", ElmerioUnit.Percent, NodeType.Range,
            new RangeNodeAttributes(ElmerioInt.Create(0), ElmerioInt.Create(100), ElmerioInt.Create(5)),
            false, ElmerioInt.Create(40), NodeKind.Normal);
        // Enum node "mode": allowed values "eco" and "boost", current value "boost", read-only, of
        // Settings kind.
        var mode = new PacketNode("mode", ElmerioUnit.None, NodeType.Enum,
            new EnumNodeAttributes([ElmerioString.Create("eco"), ElmerioString.Create("boost")]),
            true, ElmerioString.Create("boost"), NodeKind.Settings);

        var ack = RoundTrip<UserSessionCreateAckPacket>(new UserSessionCreateAckPacket(LoginResponseType.Success,
            "in", "out", [new NodeGroup(7, "tok", "Boiler", [range, mode])], DateTime.UtcNow, "session", "user", "User"));
        // Both topic names and the session token are expected back in their own fields, not
        // swapped.
        Assert.Equal(("in", "out", "session"), (ack.ClientInServerOutTopic, ack.ClientOutServerInTopic, ack.SessionToken));
        // NodeGroups is nullable on the packet, so the ! and Single assert that exactly one group
        // survived.
        var nodes = Assert.Single(ack.NodeGroups!).Nodes.ToList();
        var rangeAttributes = Assert.IsType<RangeNodeAttributes>(nodes[0].NodeAttributes);
        // The attributes must come back as RangeNodeAttributes with their typed integer values
        // intact.
        Assert.Equal((0, 100, 5, 40), (rangeAttributes.Minimum.AsInt(), rangeAttributes.Maximum.AsInt(), rangeAttributes.Step.AsInt(), nodes[0].Value.AsInt()));
        var allowed = Assert.IsType<EnumNodeAttributes>(nodes[1].NodeAttributes).AllowedValues;
        // The allowed values must keep their order.
        Assert.Equal(["eco", "boost"], allowed.Select(v => v.AsString()));
        Assert.Equal((NodeType.Enum, NodeKind.Settings, true), (nodes[1].Type, nodes[1].Kind, nodes[1].IsReadOnly));

        var login = RoundTrip<UserSessionCreatePacket>(new UserSessionCreatePacket
        {
            LoginToken = "login", Credential = new UsernamePasswordCredential("user", "pass"), NodeValueChangeSubscriptionEnabled = true
        });
        var credential = Assert.IsType<UsernamePasswordCredential>(login.Credential);
        Assert.Equal(("login", "user", "pass", true), (login.LoginToken, credential.Username, credential.Password, login.NodeValueChangeSubscriptionEnabled));

        // The first argument comes back as PacketId 3. The second, empty list is not checked.
        var update = RoundTrip<UpdateNodesFromUserPacket>(new UpdateNodesFromUserPacket(3,
            [new ValueUpdateItem(new NodeId("tok", "light"), ElmerioBool.True)], []));
        var item = Assert.Single(update.ValueUpdates);
        Assert.Equal((3, new NodeId("tok", "light"), true), (update.PacketId, item.NodeId, item.Value.AsBool()));
    }
}
