/*
 * Lists the connection states; NotConfigured is first, so it is the default value zero.
 */
namespace RalteRex.CommonPlugins.Actions.Elmerio;

public enum ElmerioConnectionStatus
{
    NotConfigured,

    Connecting,

    Connected,

    Reconnecting,

    InvalidCredentials,

    Failed
}
