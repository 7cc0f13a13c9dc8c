/*
 * A float value with tolerant equality: values less than 0.00002 apart are equal, so 2.5 and
 * 2.50001 match. ToString uses the invariant culture, so the decimal separator is always a dot.
 */
using System;
using System.Globalization;

namespace Elmerio.Value.SimpleTypes
{
    public class ElmerioFloat : ElmerioValue<float, ElmerioFloat>
    {
        public static ElmerioFloat Create(float value) => new ElmerioFloat(value);
        public static ElmerioFloat Create(float? value) => value.HasValue ? Create(value.Value) : Null;
        
        public new static ElmerioFloat Null => new ElmerioFloat(0.0f, false);

        public override bool IsEqualTo(IElmerioValue other)
        {
            if (!HasValue && !other.HasValue) return true;
            // Unlike the base, no type tag is checked, so a non-float argument that has a value
            // fails in the cast.
            if (!HasValue || !other.HasValue) return false;

            var delta = Math.Abs(this.Value - other.As<ElmerioFloat>().Value);

            return delta < 0.00002;
        }

        public override string ToString()
        {
            return HasValue ? Value.ToString(CultureInfo.InvariantCulture) : base.ToString();
        }

        public ElmerioFloat(float value, bool hasValue = true) : base(value, hasValue)
        {
        }
    }
}
