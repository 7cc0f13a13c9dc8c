/*
 * A TimeSpan value whose equality and hashing come from the generic base. The nullable Create maps
 * a missing TimeSpan? to Null, a fresh instance with a zero span and no value.
 */
using System;

namespace Elmerio.Value.SimpleTypes
{
    public class ElmerioTimeSpan : ElmerioValue<TimeSpan, ElmerioTimeSpan>
    {
        public static ElmerioTimeSpan Create(TimeSpan value) => new ElmerioTimeSpan(value);
        public static ElmerioTimeSpan Create(TimeSpan? value) => value.HasValue ? ElmerioTimeSpan.Create(value.Value) : Null;

        public static ElmerioTimeSpan Null => new ElmerioTimeSpan(default(TimeSpan), hasValue: false);

        public ElmerioTimeSpan(TimeSpan value, bool hasValue = true) : base(value, hasValue)
        {
        }
    }
}
