/*
 * An RGBA color built from four bytes, or a null color. After matching the type tag and null
 * state, equality compares all four channels. Null creates a new instance on each access.
 */
using System;

namespace Elmerio.Value.SimpleTypes
{
    public class ElmerioColor : IElmerioValue, IEquatable<IElmerioValue>
    {
        private bool _hasValue;

        public ElmerioColor(byte r, byte g, byte b, byte a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
            _hasValue = true;
        }

        public ElmerioColor()
        {
            this._hasValue = false;
        }

        public static ElmerioColor Null => new ElmerioColor();

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public ElmerioType Type => ElmerioType.Color;

        public bool HasValue => _hasValue;
        public bool Equals(IElmerioValue other)
        {
            return this.IsEqualTo(other);
        }

        public bool IsEqualTo(IElmerioValue value)
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value));

            if (value.Type != this.Type)
                return false;

            if (!HasValue && !value.HasValue) return true;
            if (!HasValue || !value.HasValue) return false;
            var other = value.As<ElmerioColor>();

            return R == other.R && G == other.G && B == other.B && A == other.A;
        }

        public override string ToString()
        {
            // Alpha is dropped: R 255, G 128, B 0, A 10 prints "#FF8000". A null color prints
            // "#000000", since its channels default to zero.
            return $"#{R:X2}{G:X2}{B:X2}";
        }
    }
}
