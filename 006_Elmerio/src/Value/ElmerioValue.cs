/*
 * A generic base for typed values that holds a value and a has-value flag. TNodeSubtype is the
 * concrete class itself and is used to look up its type tag in the type map. ValueExtensions adds
 * casts to concrete classes and numeric conversions, all of which throw on a wrong type.
 */
using System;
using System.Collections.Generic;

namespace Elmerio.Value
{
    public class ElmerioValue<TValue, TNodeSubtype> : IElmerioValue, IEquatable<IElmerioValue>
    {
        private readonly TValue _value;

        protected ElmerioValue(TValue value, bool hasValue = true)
        {
            // A null payload is allowed only when hasValue is false.
            if (hasValue && value is null) throw new ArgumentNullException(nameof(value));
            _value = value;
            HasValue = hasValue;

            // The tag is looked up on each construction, so a subclass with no row in the type map
            // throws here.
            this.Type = NodeTypeProvider<TNodeSubtype>.ElmerioType;
        }

        public TValue Value
        {
            get
            {
                // Callers must test HasValue first; reading Value on a null instance throws.
                if (!HasValue)
                    throw new Exception("No value");

                return _value;
            }
        }

        public ElmerioType Type { get; }
        public bool HasValue { get; private set; }

        public virtual bool IsEqualTo(IElmerioValue value)
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value));

            // The type tag is checked before null state, so ElmerioInt.Null does not equal
            // ElmerioFloat.Null.
            if (value.Type != this.Type)
                return false;

            if (!HasValue && !value.HasValue) return true;
            if (!HasValue || !value.HasValue) return false;


            // The matching tag ensures the cast hits the same class. A NullValue of the same tag
            // was already handled above, because its HasValue is false.
            var other = value.As<ElmerioValue<TValue, TNodeSubtype>>().Value;
            return EqualityComparer<TValue>.Default.Equals(this.Value, other);
        }

        /// <summary>
        /// Do not use for PnP, this method is for displaying values onscreen etc
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return HasValue ? Value.ToString() : "null";
        }

        public bool Equals(IElmerioValue other) => IsEqualTo(other);

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;

            return obj is IElmerioValue value && IsEqualTo(value);
        }

        /// <summary>
        /// The raw field is hashed rather than the throwing Value getter, so null instances hash as
        /// well; a null Int hashes its stored 0.
        /// </summary>
        public override int GetHashCode() =>
            (EqualityComparer<TValue>.Default.GetHashCode(_value) * 397
                ^ (int)Type) * 397 ^ HasValue.GetHashCode();
    }

    public static class ValueExtensions
    {
        public static T As<T>(this IElmerioValue value)
            where T : IElmerioValue
            => (T)value;

        public static double AsDouble(this IElmerioValue value) => AsNumeric<double>(value);
        /// <summary>
        /// These accessors check only the class. A null ElmerioBool passes the check, and its Value
        /// getter then throws "No value".
        /// </summary>
        public static bool AsBool(this IElmerioValue value) => value is SimpleTypes.ElmerioBool typed ? typed.Value : throw new Exception("Value is not boolean");
        public static string AsString(this IElmerioValue value) => value is SimpleTypes.ElmerioString typed ? typed.Value : throw new Exception("Value is not string");
        public static int AsInt(this IElmerioValue value) => value is SimpleTypes.ElmerioInt typed ? typed.Value : throw new Exception("Value is not int");
        public static TimeSpan AsTimeSpan(this IElmerioValue value) => value is SimpleTypes.ElmerioTimeSpan typed ? typed.Value : throw new Exception("Value is not TimeSpan");
        public static SimpleTypes.ElmerioColor AsColor(this IElmerioValue value) => value is SimpleTypes.ElmerioColor typed ? typed : throw new Exception("Value is not color");

        public static TNumeric AsNumeric<TNumeric>(this IElmerioValue value)
            where TNumeric : struct
        {
            if (!value.HasValue) throw new InvalidOperationException("Attempted to get numeric value from null value");

            // For example, ElmerioInt 5 with TNumeric double gives 5.0, and Bool true gives 1. Any
            // other tag reaches the throw below.
            if (value.Type == ElmerioType.Int) return (TNumeric)Convert.ChangeType(value.As<SimpleTypes.ElmerioInt>().Value, typeof(TNumeric));
            if (value.Type == ElmerioType.Float) return (TNumeric)Convert.ChangeType(value.As<SimpleTypes.ElmerioFloat>().Value, typeof(TNumeric));
            if (value.Type == ElmerioType.Bool) return (TNumeric)Convert.ChangeType(value.As<SimpleTypes.ElmerioBool>().Value ? 1 : 0, typeof(TNumeric));

            throw new InvalidOperationException($"Cannot convert {value.Type} to numeric value");
        }

        public static Decimal AsDecimal(this IElmerioValue value)
        {
            if (!value.HasValue) throw new InvalidOperationException("Attempted to get decimal value from null value");

            if (value.Type == ElmerioType.Int) return value.As<SimpleTypes.ElmerioInt>().Value;
            // Casting a NaN or infinite float to decimal throws OverflowException.
            if (value.Type == ElmerioType.Float) return (Decimal)value.As<SimpleTypes.ElmerioFloat>().Value;
            if (value.Type == ElmerioType.Bool) return value.As<SimpleTypes.ElmerioBool>().Value ? 1.0M : 0.0M;

            throw new InvalidOperationException($"Cannot convert {value.Type} to numeric value");
        }
    }
}
