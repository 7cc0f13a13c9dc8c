/*
 * A string value compared with ordinal string.Equals. Empty holds "" as a real value, while Null
 * has no value, so the two are unequal.
 */
namespace Elmerio.Value.SimpleTypes
{
    public class ElmerioString : ElmerioValue<string, ElmerioString>
    {
        public static ElmerioString Create(string value) => new ElmerioString(value);
        public static ElmerioString Empty => ElmerioString.Create("");

        public static ElmerioString Null => new ElmerioString(string.Empty, hasValue: false);

        /// <summary>
        /// No type tag is checked, so a non-string argument that has a value fails in the cast.
        /// </summary>
        public override bool IsEqualTo(IElmerioValue other)
        {
            if (!HasValue && !other.HasValue) return true;
            if (!HasValue || !other.HasValue) return false;

            return string.Equals(Value, other.As<ElmerioString>().Value);
        }
        
        public ElmerioString(string value, bool hasValue = true) : base(value, hasValue)
        {
        }

        public override string ToString()
        {
            if (!HasValue) return "null";

            return Value ?? "";
        }

    }
}
