/*
 * Maps a type tag to a starting value: false, zero, the empty string, zero float, or a null
 * date-time. Other tags, such as TimeSpan, Color or Location, throw ArgumentOutOfRangeException.
 */
using System;
using Elmerio.Value.SimpleTypes;

namespace Elmerio.Value
{
    public class DefaultValueProvider : IDefaultValueProvider
    {
        public IElmerioValue GetDefaultValue(ElmerioType type)
        {
            switch (type)
            {
                case ElmerioType.Bool:
                    return ElmerioBool.False;
                case ElmerioType.Int:
                    return ElmerioInt.Create(0);
                case ElmerioType.String:
                    return ElmerioString.Empty;
                case ElmerioType.Float:
                    return ElmerioFloat.Create(0f);
                case ElmerioType.DateTime:
                    // Date-time is the one tag whose default has no value.
                    return ElmerioDateTime.Null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
