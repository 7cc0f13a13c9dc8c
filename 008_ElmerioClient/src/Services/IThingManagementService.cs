/*
 * Asynchronous contract for listing, adding, removing and updating things on the server, plus a
 * locally held Things collection.
 */
using Elmerio.Client.Thing;
using Elmerio.Client.Settings;

namespace Elmerio.Client.Services
{
    public interface IThingManagementService
    {
        Task<IReadOnlyList<ClientThing>> GetThings(string? tag = null);
        Task<ClientThing?> AddThing(string tag = "");
        Task RemoveThing(ClientThing thing);
        Task UpdateThing(ClientThing thing, ThingSettings settings);
        IEnumerable<ClientThing> Things { get; }
    }
}
