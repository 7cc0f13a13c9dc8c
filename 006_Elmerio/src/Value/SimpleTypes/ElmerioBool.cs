/*
 * A boolean value with three shared instances. Create returns True or False rather than
 * allocating, and Null holds false with no value.
 */
namespace Elmerio.Value.SimpleTypes
{
    public class ElmerioBool : ElmerioValue<bool, ElmerioBool>
    {
        public static ElmerioBool Null { get; } = new ElmerioBool(false, false);
        public static ElmerioBool False { get; } = new ElmerioBool(false);
        public static ElmerioBool True { get; } = new ElmerioBool(true);

        public static ElmerioBool Create(bool value) => value ? True : False;

        public ElmerioBool(bool value, bool hasValue = true) : base(value, hasValue)
        {
        }
    }
}
