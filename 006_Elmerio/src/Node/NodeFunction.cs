/*
 * A node that carries a callable mapping an array of values to one value. Its own value starts as
 * the null bool, and the node is writable.
 */
using System;
using Elmerio.Value;
using Elmerio.Value.SimpleTypes;

namespace Elmerio.Node
{
    public class NodeFunction : ElmerioNode
    {
        public NodeFunction(string name, Func<IElmerioValue[], IElmerioValue> function, NodeKind kind = NodeKind.Normal, IThing device = null) 
            : base(name, ElmerioBool.Null, NodeType.Function, kind, ElmerioUnit.None, false, device)
        {
            FunctionPointer = function;
        }
        public Func<IElmerioValue[], IElmerioValue> FunctionPointer { get; }
    }
}
