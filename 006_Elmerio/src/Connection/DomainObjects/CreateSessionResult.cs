/*
 * Specializes GenericResult to hold either a ClientSession or a connection error, and adds a byte
 * packet that is set only on success. Error results leave Packet null. The static factories simply
 * call the matching constructor.
 */
using Elmerio.Common;

namespace Elmerio.Connection.DomainObjects
{
    public class CreateSessionResult : GenericResult<ClientSession, ElmerioConnectionResultType>
    {
        public byte[] Packet { get; }

        public CreateSessionResult(ClientSession result, byte[] packet ) : base(result)
        {
            Packet = packet;
        }

        public CreateSessionResult(ElmerioConnectionResultType error) : base(error)
        {
        }

        public static CreateSessionResult FromError(ElmerioConnectionResultType error)
        {
            return new CreateSessionResult(error);
        }

        public static CreateSessionResult FromSuccess(ClientSession result, byte[] packet)
        {
            return new CreateSessionResult(result, packet);
        }
    }
}
