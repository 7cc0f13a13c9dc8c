/*
 * An int value. ToString uses the invariant culture and prints "[null]" for a missing value,
 * unlike the base's "null". Create allocates a new instance on each call.
 */
using System.Globalization;

namespace Elmerio.Value.SimpleTypes
{
    public class ElmerioInt : ElmerioValue<int, ElmerioInt>
    {
        public static ElmerioInt Create(int value) => new ElmerioInt(value);

        public static ElmerioInt Null => new ElmerioInt(0, false);

        public override string ToString()
        {
            if (!HasValue)
                return "[null]";

            return Value.ToString(CultureInfo.InvariantCulture);
        }

        public ElmerioInt(int value, bool hasValue = true) : base(value, hasValue)
        {
        }
    }
}
