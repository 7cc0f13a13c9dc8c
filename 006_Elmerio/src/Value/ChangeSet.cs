/*
 * Collects pending value writes keyed by node id. A later write to the same node replaces the
 * earlier one. SetValue returns the set for chaining, and New creates a fresh empty set on each
 * access.
 */
using System.Collections.Generic;
using Elmerio.Node;

namespace Elmerio.Value
{
    public class ChangeSet
    {
        public static ChangeSet New => new ChangeSet();

        public IReadOnlyDictionary<NodeId, IElmerioValue> ValueUpdates => _valueUpdates;

        private readonly Dictionary<NodeId, IElmerioValue> _valueUpdates = new Dictionary<NodeId, IElmerioValue>();

        public ChangeSet SetValue(IElmerioNode node, IElmerioValue value)
        {
            if (_valueUpdates.ContainsKey(node.NodeId)) _valueUpdates[node.NodeId] = value;
            else _valueUpdates.Add(node.NodeId, value);

            return this;
        }
    }
}
