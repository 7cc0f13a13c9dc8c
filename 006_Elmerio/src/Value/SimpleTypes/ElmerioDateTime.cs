/*
 * A date-time value whose Kind is reset to Unspecified on construction. The stored Kind is
 * therefore always Unspecified, with no time-zone conversion applied.
 */
using System;

namespace Elmerio.Value.SimpleTypes
{
    public class ElmerioDateTime : ElmerioValue<DateTime, ElmerioDateTime>
    {
        public static ElmerioDateTime Create(DateTime value) => new ElmerioDateTime(value);

        public ElmerioDateTime(DateTime value, bool hasValue = true) : base(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), hasValue)
        {
        }

        public static ElmerioDateTime Null => new ElmerioDateTime(default(DateTime), hasValue: false);
    }
}
