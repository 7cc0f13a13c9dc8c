using Elmerio.Value;

namespace Elmerio.Node
{
    /// <summary>
    /// A node of a thing holding one value. Range, enum and function nodes derive from it and check
    /// values in SetValueInternal.
    /// </summary>
    public class ElmerioNode : IElmerioNode
    {
        private IElmerioValue _value;

        public ElmerioNode(string name,
            IElmerioValue value,
            ElmerioUnit unit = ElmerioUnit.None,
            bool isReadOnly = false,
            NodeKind kind = NodeKind.Normal,
            IThing thing = null)
            : this(name, value, NodeType.BasicValue, kind, unit, isReadOnly, thing)
        {
        }

        /// <summary>
        /// The first value is stored as given; only later values pass SetValueInternal, whose
        /// overrides rely on fields the derived constructors have not set yet.
        /// </summary>
        protected ElmerioNode(string name,
            IElmerioValue value,
            NodeType type,
            NodeKind kind,
            ElmerioUnit unit,
            bool isReadOnly,
            IThing thing)
        {
            Name = name;
            _value = value;
            Type = type;
            Kind = kind;
            UnitType = unit;
            IsReadOnly = isReadOnly;
            Thing = thing;
            // The node id is the owning thing's token with the node name.
            NodeId = new NodeId(thing?.Token, name);
        }

        public string Name { get; }

        public IElmerioValue Value
        {
            get => _value;
            set => SetValue(value);
        }

        public ElmerioUnit UnitType { get; }

        public NodeId NodeId { get; }

        public NodeType Type { get; }

        public NodeKind Kind { get; }

        public bool IsReadOnly { get; }

        public IThing Thing { get; }

        public void SetValue(IElmerioValue value)
        {
            SetValueInternal(value);
        }

        public void Set<TValue>(TValue value)
        {
            SetValue(value as IElmerioValue ?? CShapTypeResolver.CreateValue(value));
        }

        protected virtual void SetValueInternal(IElmerioValue value)
        {
            _value = value;
        }
    }
}
