using System;

namespace Elmerio.Value;

/// <summary>
/// Initializes a default elmerio value for .net types
/// </summary>
public static class CShapTypeResolver
{
    /// <summary>
    /// Picks the value class from TValueType, so a null initial value still yields a typed value
    /// with HasValue false.
    /// </summary>
    public static IElmerioValue CreateValue<TValueType>(TValueType initialValue)
    {
        var type = NodeTypeConverter<TValueType>.ElmerioObjectType;

        // The value classes take (value, hasValue); passing false lets null through the base check
        // that rejects null when hasValue is true.
        if (initialValue is null)
            return (IElmerioValue)Activator.CreateInstance(type, new object[] { null, false });

        return (IElmerioValue)Activator.CreateInstance(type, new object[] { initialValue, true });
    }

    /// <summary>
    /// Resolves the value class from the runtime type of the argument, so an int passed as object
    /// maps to ElmerioInt.
    /// </summary>
    public static IElmerioValue CreateValue(object initalValue)
    {
        // null not allowed here, since we can't resolve the type.
        if (initalValue is null) throw new ArgumentNullException(nameof(initalValue));

        var type = NodeTypeMap.GetElmerioObjectTypeFromFrameworkType(initalValue.GetType());
        return (IElmerioValue)Activator.CreateInstance(type, new object[] { initalValue, true });
    }

    /// <summary>
    /// Unlike the object overload, null is accepted here because the type comes from frameworkType;
    /// hasValue then becomes false.
    /// </summary>
    public static IElmerioValue CreateValue(Type frameworkType, object initalValue)
    {
        var elmerioType = NodeTypeMap.GetElmerioObjectTypeFromFrameworkType(frameworkType);
        return (IElmerioValue)Activator.CreateInstance(elmerioType, new object[] { initalValue, initalValue != null });
    }
}
