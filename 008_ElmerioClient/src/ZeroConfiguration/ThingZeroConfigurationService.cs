/*
 * Talks to a Thing on the local network over a short-lived TCP connection, either to read its
 * device info or to push its name, API server, token and Wi-Fi networks. Each call opens a socket,
 * writes a two-byte big-endian length followed by the serialized packet, then reads a reply framed
 * the same way and deserializes it. GetThingInfo turns any failure into null, while ConfigureThing
 * lets exceptions reach the caller.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Elmerio.Api;
using Elmerio.Api.ZeroConfiguration;
using Elmerio.Serialization;

namespace Elmerio.Client.ZeroConfiguration;

public class ThingZeroConfigurationService
{
    public async Task<ZeroConfigurationDeviceInfoResponsePacket?> GetThingInfo(IPAddress iPAddress, int port)
    {
        try
        {
            // The cast throws if the reply is another packet type, and the catch turns that into
            // null as well.
            return (ZeroConfigurationDeviceInfoResponsePacket)await SendPacket(
                iPAddress,
                port,
                new ZeroConfigurationDeviceInfoRequestPacket());
        }
        catch
        {
            return null;
        }
    }

    public async Task<ZeroConfigurationResponsePacket?> ConfigureThing(
        IPAddress ip,
        int port,
        ZeroConfiguration zeroConfiguration)
    {
        var packet = new ZeroConfigurationPacket
        {
            ThingName = zeroConfiguration.ThingName,
            ApiServer = zeroConfiguration.ApiServer,
            ApiPort = zeroConfiguration.ApiPort,
            Token = zeroConfiguration.Token,
            WifiNetworks = zeroConfiguration.WifiNetworks
                .Select(n => new PacketWifiNetwork
                {
                    Name = n.Name,
                    Password = n.Password
                })
                .ToList()
        };

        return (ZeroConfigurationResponsePacket)await SendPacket(ip, port, packet);
    }

    private async Task<IPacket> SendPacket(IPAddress ip, int port, IPacket packet)
    {
        var serializer = new NewPacketSerializer();
        var serializedPacket = serializer.SerializePacket(packet);

        // Connecting may take at most 200 ms; each send and read then gets one second.
        using var socket = ConnectWithSocketTimeout(ip, port, 200);
        
        socket.SendTimeout = 1000;
        socket.ReceiveTimeout = 1000;
        // The length goes out as a signed 16-bit big-endian value, so a 300-byte packet gets the
        // header bytes 0x01 0x2C.
        byte[] length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)serializedPacket.Length));
        
        using var networkStream = new NetworkStream(socket);
        networkStream.ReadTimeout = 1000;
        networkStream.WriteTimeout = 1000;
        await networkStream.WriteAsync(length, 0, length.Length);
        await networkStream.WriteAsync(serializedPacket, 0, serializedPacket.Length);

        var responseLengthBytes = new byte[2];
        // A single read must return both header bytes; a short read is treated as failure rather
        // than retried.
        if (await networkStream.ReadAsync(responseLengthBytes, 0, 2) != 2)
            throw new Exception("Failed to read response header");

        var responseLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(responseLengthBytes, 0));

        // Negative lengths or replies over 10000 bytes are rejected before the buffer is
        // allocated.
        if (responseLength < 0 || responseLength > 10000)
            throw new Exception($"Response packet length incorrect: {responseLength}");

        byte[] responsePacketBytes = new byte[responseLength];
        if (await networkStream.ReadAsync(responsePacketBytes, 0, responsePacketBytes.Length) !=
            responsePacketBytes.Length)
            throw new Exception("Failed to read response packet");
        
        return serializer.DeserializePacket(responsePacketBytes);
    }

    private Socket ConnectWithSocketTimeout(IPAddress ip, int port, int timeout)
    {
        var endpoint = new IPEndPoint(ip, port);
        // The socket is IPv4, so ip must be an IPv4 address.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        var asyncResult = socket.BeginConnect(endpoint, null, null);
        // Blocks the calling thread for up to timeout milliseconds.
        var success = asyncResult.AsyncWaitHandle.WaitOne(timeout);
        if (!success)
        {
            socket.Close();
            throw new TimeoutException("The connection attempt timed out.");
        }

        // A connection that fails or is refused within the timeout throws here.
        socket.EndConnect(asyncResult);
        return socket;
    }
}
