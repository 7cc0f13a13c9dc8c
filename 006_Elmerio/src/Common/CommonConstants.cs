namespace Elmerio.Common
{
    /// <summary>
    /// Every topic below begins with SystemPrefix, so changing it moves all topics at once and
    /// devices or clients still using the old prefix stop matching.
    /// </summary>
    public class CommonConstants
    {
        public const string SystemPrefix = "talvenor";

        public CommonConstants()
        {
        }

        /// <summary>
        /// Request and response prefixes end in a slash so that a per-client or per-thing suffix
        /// can be appended.
        /// </summary>
        public static readonly string ThingRequestTopic = $"{SystemPrefix}/d/req/"; // Used by devices to send
        public static readonly string ThingResponseTopic = $"{SystemPrefix}/d/res/"; // Used by this server to send data to things

        public static readonly string UserRequestTopic = $"{SystemPrefix}/c/req/"; // Used by the server to receive packets from the client
        public static readonly string UserResponseTopic = $"{SystemPrefix}/c/res/"; // Used by clients to send data to the server 

        public static readonly string ClientIncomingSubscriptionTopic = $"{SystemPrefix}/client/out/"; // Used by this server to send data to the clients

        /// <summary>
        /// Unlike the others this is a full topic with no trailing slash, so nothing is appended to
        /// it.
        /// </summary>
        public static readonly string ServerStatusTopic = $"{SystemPrefix}/server/status"; // Used by this server to emit connect/disconnect events
        public static readonly string LastWillTopicPrefix = $"{SystemPrefix}/client/lw/"; // Used by clients to setup LastWill messages
    }

}
