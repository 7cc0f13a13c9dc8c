namespace Elmerio.Connection.DomainObjects
{
    /// <summary>
    /// Holds the pair of topics that one client session uses, one for each direction of traffic.
    /// </summary>
    public class ClientSession
    {
        public ClientSession(string clientInServerOutTopic, string clientOutServerInTopic)
        {
            ClientInServerOutTopic = clientInServerOutTopic;
            ClientOutServerInTopic = clientOutServerInTopic;
        }

        /// <summary>
        /// Topic that this client use to subscribe, where server send data to client
        /// </summary>
        public string ClientInServerOutTopic { get; }
        /// <summary>
        /// Topic that this client use to publish to, where server listens to, to process packets from this client
        /// </summary>
        public string ClientOutServerInTopic { get; }
    }

}
