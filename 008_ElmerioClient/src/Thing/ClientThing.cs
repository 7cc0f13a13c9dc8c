using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CommonLib.Logging;
using Elmerio.Api;
using Elmerio.Api.NodeUpdates;
using Elmerio.Client.Node;
using Elmerio.Client.Services;
using Elmerio.Client.Settings;
using Elmerio.Node;

namespace Elmerio.Client.Thing;

/// <summary>
/// A client object that serves as a local representation of the cloud's Thing object.
/// </summary>
public class ClientThing : Elmerio.Node.Thing
{
    /// <summary>
    /// Used for REST updates; the local copy changes only when the response arrives.
    /// </summary>
    private readonly ThingManagementService _thingService;

    internal ClientThing(
        int id,
        string token,
        DateTime? lastOnlineTime,
        bool isOnline,
        string name,
        DateTime creationTime,
        ThingManagementService thingService,
        string tag = ""
    ) : base(id, token, name)
    {
        _thingService = thingService;
        LastOnlineTime = lastOnlineTime;
        IsOnline = isOnline;
        CreationTime = creationTime;
        Tag = tag;
    }

    public event EventHandler? ThingUpdated;

    /// <summary>
    /// Raises ThingUpdated after the base name change so handlers see the new name.
    /// </summary>
    public override void UpdateThingName(string newName)
    {
        base.UpdateThingName(newName);
        ThingUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Updates the thing via REST API calls. The client side object will be updated when the response comes back.
    /// </summary>
    /// <param name="settings">The settings to change</param>
    /// <returns>Returns a task indicating wether the REST request had tcp problems or not.</returns>
    public Task UpdateSettings(ThingSettings settings)
    {
        // Does not change local state itself; completion reflects only the REST request.
        return _thingService.UpdateThing(this, settings);
    }

    public DateTime? LastOnlineTime { get; }
    public bool IsOnline { get; }
    public DateTime CreationTime { get; }
    public string Tag { get; }
}
