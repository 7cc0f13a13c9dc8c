/*
 * A node whose value is bounded by a minimum and a maximum. The constructor requires the value,
 * minimum, maximum and step to share one type tag, and throws if min > max or the initial value
 * lies outside the range. Later writes are clamped rather than rejected. All comparisons go
 * through AsDecimal, so every bound must be Int, Float or Bool; other types throw
 * InvalidOperationException.
 */
using System;
using Elmerio.Common;
using Elmerio.Value;
using static Elmerio.Value.ValueExtensions;

namespace Elmerio.Node
{
    public class RangeNode : ElmerioNode
    {
        /// <summary>
        /// When false, SetValueInternal stores the value exactly as given, without clamping.
        /// </summary>
        internal bool ValidationEnabled = true;

        public RangeNode(
            string name,
            IElmerioValue initialValue,
            IElmerioValue minimumValue,
            IElmerioValue maxiumumValue,
            IElmerioValue step = null,
            ElmerioUnit unit = ElmerioUnit.None,
            NodeKind kind = NodeKind.Normal,
            bool isReadOnly = false,
            IThing thing = null)
            : base(
                   name,
                   initialValue,
                   NodeType.Range,
                   kind,
                   unit,
                   isReadOnly,
                   thing
                   )
        {
            MaximumValue = maxiumumValue ?? throw new ArgumentNullException(nameof(maxiumumValue));
            MinimumValue = minimumValue ?? throw new ArgumentNullException(nameof(minimumValue));
           
            if (Value.Type != minimumValue.Type)
                throw new ElmerioValidationException("Unable to create RangeNode, mismatch in value and minimum value type");
            
            if (MinimumValue.Type != MaximumValue.Type)
                throw new ElmerioValidationException("Unable to create RangeNode, mismatch in maximum and minimum value type");

            if (step != null && step.Type != Value.Type)
                throw new ElmerioValidationException("Unable to create RangeNode, mismatch between step and value types");

            // Construction throws where a later write would clamp. With min 0 and max 10, an
            // initial 12 throws, but a later write of 12 stores 10.
            ValidateParameters(Value, MinimumValue, MaximumValue);

            // A missing step becomes a null value of the node's type, so Step itself is never null
            // but may have HasValue false.
            Step = step ??  NullValue.Create(Value.Type);
        }

        private IElmerioValue ValidateValue(IElmerioValue value)
        {
            // Null values pass through unclamped, since AsDecimal would throw on them.
            if (!value.HasValue) return value;
            // The bound instance itself is returned. With min 0 and max 100, a write of 150 stores
            // MaximumValue and a write of -5 stores MinimumValue.
            if (value.AsDecimal() > MaximumValue.AsDecimal()) return MaximumValue;
            if (value.AsDecimal() < MinimumValue.AsDecimal()) return MinimumValue;

            return value;
        }

        protected override void SetValueInternal(IElmerioValue value)
        {
            if (!ValidationEnabled)
            {
                base.SetValueInternal(value);
                return;
            }

            var newValue = ValidateValue(value);
            base.SetValueInternal(newValue);
        }

        private void ValidateParameters(IElmerioValue value, IElmerioValue min, IElmerioValue max)
        {
            // Equal bounds are allowed and pin the node to a single value.
            if (min.AsDecimal() > max.AsDecimal())
                throw new ElmerioValidationException($"Range node: min > max, min = {min}, max = {max}, node = {Name}");

            if (value.HasValue)
            {
                if (value.AsDecimal() < min.AsDecimal())
                    throw new ElmerioValidationException($"Range node: value < min, value = {value}, min = {min}, node = {Name}");

                if (value.AsDecimal() > max.AsDecimal())
                    throw new ElmerioValidationException($"Range node: value > max, value = {value}, max = {max}, node = {Name}");
            }
        }

        public IElmerioValue MaximumValue { get; private set; }
        public IElmerioValue MinimumValue { get; private set; }
        public IElmerioValue Step { get; private set; }
    }
}
