/*
 * A latitude and longitude pair, or a null marker, created only through Create or Null. Null
 * builds a new instance on each access.
 */
using System;

namespace Elmerio.Value
{
    public class ElmerioLocation : IElmerioValue, IEquatable<IElmerioValue>
    {
        private double _latitude;
        private double _longitude;
        private readonly bool _isNull;

        private ElmerioLocation(double latitude, double longitude)
        {
            _latitude = latitude;
            _longitude = longitude;
            _isNull = false;
        }

        private ElmerioLocation()
        {
            _isNull = true;
        }

        public static ElmerioLocation Create(double latitude, double longitude) => new ElmerioLocation(latitude, longitude);
        public static ElmerioLocation Null => new ElmerioLocation();


        public ElmerioType Type => ElmerioType.Location;
        public bool HasValue => !_isNull;
        public bool Equals(IElmerioValue other)
        {
            // Two null values compare equal before any type check, so a null location equals a
            // null value of any type.
            if(!HasValue && !other.HasValue)
                return true;

            if(!HasValue || !other.HasValue)
                return false;

            if (!(other is ElmerioLocation value))
                return false;

            // object.Equals on boxed doubles needs an exact match, and it treats NaN as equal to
            // NaN.
            return object.Equals(_latitude, value._latitude) && object.Equals(_longitude, value._longitude);
        }

        public bool IsEqualTo(IElmerioValue value) => Equals(value);
    }
}
