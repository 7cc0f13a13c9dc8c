/*
 * Manages things over the connection handler. Each operation sends one request packet through
 * SendReceivePacket and awaits the typed response. GetThings replaces the cached list, RemoveThing
 * drops the matching cached entry, and AddThing and UpdateThing leave the cache as it is. A null
 * response, caused by a failed send or a timeout, leads to a null result or no change rather than
 * an exception.
 */
using CommonLib.Logging;
using Elmerio.Client.Helpers;
using Elmerio.Client.Settings;
using Elmerio.Client.Thing;
using Elmerio.Api;
using Elmerio.Api.ThingManagement;
using Elmerio.Connection;

namespace Elmerio.Client.Services
{
    public class ThingManagementService : IThingManagementService
    {
        /// <summary>
        /// Cache of the last GetThings result. A thing returned by AddThing is not put into it.
        /// </summary>
        private List<ClientThing> _things = new();
        private readonly IClientConnectionHandler _clientConnectionHandler;
        private readonly ILogger _logger = Logger.Get<ThingManagementService>();


        public ThingManagementService(IClientConnectionHandler clientConnectionHandler)
        {
            _clientConnectionHandler = clientConnectionHandler;
        }


        public async Task<IReadOnlyList<ClientThing>> GetThings(string? tag = null)
        {
            if (tag == null)
            {
                _logger.Info("GetThings");
            }
            else
            {
                _logger.Info("GetThings tag = {0}", tag);
            }

            var request = new GetThingListPacket
            {
                ThingTag = tag
            };

            var response =
                await _clientConnectionHandler.SendReceivePacket<GetThingListResponsePacket>(_logger, request);
            // Reached when the send failed or the wait timed out. The caller then receives null
            // rather than a list.
            if (response == null)
            {
                _logger.Info("GetThings response is null");
                return null;
            }

            var things = response.Things;
            // A missing list becomes an empty list and a null name becomes an empty string. Every
            // ClientThing gets this service as its owner.
            _things = things != null ? things.Select(t => new ClientThing(t.Id, t.Token, t.LastOnlineTime, t.IsOnline, t.Name ?? string.Empty, t.CreationTime, this, t.Tag)).ToList() : new List<ClientThing>();

            return _things;
        }



        public async Task<ClientThing?> AddThing(string tag = "")
        {
            // With no tag given, an empty tag is sent.
            var response = await _clientConnectionHandler.SendReceivePacket<AddThingResponsePacket>(_logger, new AddThingPacket(tag));
            var newThing = response?.Thing;
            if (newThing == null)
            {
                return null;
            }

            // The new thing starts as offline, with no last-online time and an empty name.
            return new ClientThing(newThing.Id, newThing.Token, null, false, string.Empty, newThing.CreationTime, this, newThing.Tag);
        }


        public async Task RemoveThing(ClientThing thing)
        {
            var response = await _clientConnectionHandler.SendReceivePacket<RemoveThingResponsePacket>(_logger, new RemoveThingPacket(thing.Token));
            // The token echoed back confirms the removal. Null means failure or timeout, and the
            // cache is left untouched.
            var removedToken = response?.Token;
            if (removedToken == null)
            {
                return;
            }

            // Matches by token and removes only the first matching entry.
            var thingToRemove = _things.FirstOrDefault(t => t.Token == removedToken);
            if (thingToRemove != null)
            {
                _things.Remove(thingToRemove);
            }
        }



        public async Task UpdateThing(ClientThing thing, ThingSettings settings)
        {
            var updatePacket = new UpdateThingPacket
            {
                ThingToken = thing.Token,
                ThingName = settings.Name,
                ThingId = thing.Id
            };

            // The acknowledgement is awaited but its content is not examined, and no cached thing
            // is changed.
            await _clientConnectionHandler.SendReceivePacket<UpdateThingAckPacket>(_logger, updatePacket);
        }


        /// <summary>
        /// Exposes the list instance that GetThings stored last.
        /// </summary>
        public IEnumerable<ClientThing> Things => _things;
    }
}
