/*
 * A node whose value must equal one of a fixed list of allowed values. The constructor requires
 * every allowed value to have the same type tag as the initial value and throws ArgumentException
 * otherwise. Each later write goes through SetValueInternal, which throws unless the new value
 * matches an entry in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elmerio.Value;

namespace Elmerio.Node
{
    public class EnumNode : ElmerioNode
    {
        public EnumNode(string name,
            IElmerioValue initialValue,
            IReadOnlyList<IElmerioValue> allowedValues,
            ElmerioUnit unit = ElmerioUnit.None,
            bool isReadOnly = true,
            NodeKind kind = NodeKind.Normal,
            IThing thing = null)
            : base(name,
                   initialValue,
                   NodeType.Enum,
                   kind,
                   unit,
                   isReadOnly,
                   thing)
        {
            foreach (var av in allowedValues)
            {
                if (initialValue.Type != av.Type)
                    throw new ArgumentException("Allowed values mismatch with value type");
            }

            AllowedValues = allowedValues;
        }

        protected override void SetValueInternal(IElmerioValue value)
        {
            // The match is tested with each allowed value's own IsEqualTo. Float entries therefore
            // match within that type's tolerance, and a null value matches a null entry of the
            // same type.
            if (!AllowedValues.Any(av => av.IsEqualTo(value)))
                throw new InvalidOperationException($"{value} is not permitted for enum node {Name}");
            
            base.SetValueInternal(value);
        }

        public IReadOnlyList<IElmerioValue> AllowedValues { get; set; }
    }
}
