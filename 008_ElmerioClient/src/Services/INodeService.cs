/*
 * Contract for looking up ClientNodes by name, announcing node list changes and switching server
 * change notifications on or off. It also chooses between automatic updates and explicit
 * SendUpdates calls. Implementations are disposable.
 */
using CommonLib.Logging;
using System;
using System.Collections.Generic;
using Elmerio.Api.NodeUpdates;
using Elmerio.Client.Node;
using Elmerio.Connection;
using Elmerio.Helpers;
using Elmerio.Value;

namespace Elmerio.Client.Services
{
    public interface INodeService : IDisposable
    {
        IReadOnlyList<ClientNode> All { get; }
        ClientNode GetByName(string name);
        ClientNode this[string index] { get; }

        event EventHandler<NodeListChangedArgs> NodeListChanged;


        void StopReceivingChangeNotifications();
        void StartReceivingChangeNotifications();


        bool NodeChangeSubscriptionEnabled { get; }
        bool AutomaticUpdatesEnabled { get; set; }
        void SendUpdates();
    }
}
