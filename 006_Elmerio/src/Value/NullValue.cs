/*
 * A placeholder that carries only a type tag and never has a value. It equals any value with the
 * same tag that lacks a value; with tag Int, it equals ElmerioInt.Null. Its hash is the tag.
 */
using System;

namespace Elmerio.Value
{
    public class NullValue : IElmerioValue, IEquatable<IElmerioValue>
    {
        public NullValue(ElmerioType type)
        {
            Type = type;
        }

        public static NullValue Create(ElmerioType type)
        {
            return new NullValue(type);
        }

        public bool Equals(IElmerioValue other) => IsEqualTo(other);

        public ElmerioType Type { get; }
        public bool HasValue => false;
        public bool IsEqualTo(IElmerioValue value)
        {
            if (value.Type != Type)
                return false;
            
            // Only the tag and the missing value matter, whatever the concrete class of the
            // argument.
            return !value.HasValue;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is IElmerioValue other)) return false;

            
            return IsEqualTo(other);
        }

        protected bool Equals(NullValue other) => Type == other.Type;


        public override int GetHashCode()
        {
            return (int)Type;
        }
    }
}
