/*
 * Request/response helper over IClientConnectionHandler. It listens for incoming packets, sends
 * one packet, and waits for the first incoming TPacket that passes the optional match function.
 * TPacketResult lets the TimeoutTcs tell a cancellation apart from a received packet. A timeout or
 * a failed send yields null, while cancellation is raised as OperationCanceledException.
 */
using CommonLib.Logging;
using Elmerio.Api;
using CommonLib.Tasks;
using Elmerio.Connection;

namespace Elmerio.Client.Helpers
{
    internal static class ConnectionHandlerExtensions
    {
        public static async Task<TPacket?> SendReceivePacket<TPacket>(this IClientConnectionHandler connectionHandler,
            ILogger logger,
            IPacket toSend,
            CancellationToken token = default,
            TimeSpan? timeout = null,
            Func<TPacket, bool>? packetMatchFunc = default) where TPacket : class, IPacket
        {
            // When the caller gives no timeout, the wait is limited to 10 seconds.
            timeout ??= TimeSpan.FromSeconds(10);

            // On timeout the task yields a result wrapping default, which is logged and returned
            // as null. Cancelling the token yields Cancelled instead.
            var tcs = new TimeoutTcs<TPacketResult<TPacket>>(timeout.Value, TPacketResult<TPacket>.Result(default!), token,
                TPacketResult<TPacket>.Cancelled,
                null,
                () => logger.Error("SendReceivePacket {0} Timeout", typeof(TPacket).Name),
                "send_receive");

            // The handler is subscribed before sending, so a response that arrives immediately is
            // not missed.
            connectionHandler.OnIncomingPacket += IncomingPacket;

            var sent = await connectionHandler.SendPacketAsync(toSend, token);
            if (!sent)
            {
                // Unsubscribed here as well, because the method returns without awaiting the tcs.
                connectionHandler.OnIncomingPacket -= IncomingPacket;

                logger.Error("Failed to send packet");
                return default;
            }

            var res = await tcs.Task;

            // Unsubscribed whether the wait ended with a packet, a timeout or a cancellation.
            connectionHandler.OnIncomingPacket -= IncomingPacket;

            if (res.IsCancelled)
            {
                throw new OperationCanceledException();
            }

            return res.Packet;

            void IncomingPacket(object? sender, IPacket e)
            {
                // Packets of other types are ignored. Without a match function, the first TPacket
                // to arrive wins, even one sent in answer to another request.
                if (e is TPacket responsePacket)
                {
                    if (packetMatchFunc == null)
                    {
                        tcs.TrySetResult(TPacketResult<TPacket>.Result(responsePacket));
                    }
                    else
                    {
                        if (packetMatchFunc.Invoke(responsePacket))
                        {
                            tcs.TrySetResult(TPacketResult<TPacket>.Result(responsePacket));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Wrapper that carries either a received packet or a cancellation flag through the single
        /// result type of the TimeoutTcs.
        /// </summary>
        internal class TPacketResult<TPacket>
        {
            private TPacketResult(TPacket packet, bool isCancelled)
            {
                Packet = packet;
                IsCancelled = isCancelled;
            }


            public static TPacketResult<TPacket> Cancelled => new TPacketResult<TPacket>(default, true);
            public static TPacketResult<TPacket> Result(TPacket packet) => new TPacketResult<TPacket>(packet, false);


            public TPacket Packet { get; }
            public bool IsCancelled { get; }
        }
    }
}
