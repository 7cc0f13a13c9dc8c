/*
 * Bit flags that combine with |; UdpTcp equals 5.
 */
namespace RalteRex.Gstreamer.Playbacks;

public enum RtspProtocol : uint
{
	Unknown = 0,
	Udp = (1 << 0),
	UdpMcast = (1 << 1),
	Tcp = (1 << 2),
	UdpTcp = Udp | Tcp,
	Http = (1 << 4),
	Tls = (1 << 5),
}
