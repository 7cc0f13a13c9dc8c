using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalteRex.Remote.Push;
/// <summary>
/// Gone is distinct from Failed, so callers can tell a dead subscription from a transient error.
/// </summary>
public enum PushOutcome { Sent, Gone, Failed }
