/*
 * A static table with one row per value class, linking six classes to their type tags and .NET
 * types, filled once by the static constructor. Three lookups scan it linearly, and each throws a
 * plain Exception naming the type when no row matches. Color and Location have no row.
 * NodeTypeProvider and NodeTypeConverter expose the lookups through generic parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elmerio.Value.SimpleTypes;

namespace Elmerio.Value
{
    /// <summary>
    /// One row linking a value class, its ElmerioType tag and the matching .NET type.
    /// </summary>
    internal class ElmerioTypeMap
    {
        public ElmerioTypeMap(Type elmerioObjectType, ElmerioType elmerioValueType, Type frameworkType)
        {
            ElmerioObjectType = elmerioObjectType;
            ElmerioValueType = elmerioValueType;
            FrameworkType = frameworkType;
        }

        public Type ElmerioObjectType { get;}
        public ElmerioType ElmerioValueType { get; }
        public Type FrameworkType { get; }
    }

    internal static class NodeTypeMap
    {
        /// <summary>
        /// Rows are only ever added, and only in the static constructor.
        /// </summary>
        private static List<ElmerioTypeMap> TypeMap;
        private static void AddType(Type elmerioObjectType, ElmerioType elmerioValueType, Type frameworkType) =>
            TypeMap.Add(new ElmerioTypeMap(elmerioObjectType, elmerioValueType, frameworkType));

        static NodeTypeMap()
        {
            TypeMap =  new List<ElmerioTypeMap>();
            // Each lookup returns the first match, so row order would matter only if a type
            // appeared twice.
            AddType(typeof(ElmerioBool), ElmerioType.Bool, typeof(bool));
            AddType(typeof(ElmerioString), ElmerioType.String, typeof(string));
            AddType(typeof(ElmerioInt), ElmerioType.Int, typeof(int));
            AddType(typeof(ElmerioFloat), ElmerioType.Float, typeof(float));
            AddType(typeof(ElmerioDateTime), ElmerioType.DateTime, typeof(DateTime));
            AddType(typeof(ElmerioTimeSpan), ElmerioType.TimeSpan, typeof(TimeSpan));
        }

        /// <summary>
        /// Despite the parameter name, this matches on the value class (for example ElmerioInt),
        /// not on the .NET type.
        /// </summary>
        public static ElmerioType GetElmerioTypeFromElmerioObjectType(Type frameworkType)
        {
            // For example, typeof(ElmerioInt) yields ElmerioType.Int.
            var result = TypeMap.FirstOrDefault(i => i.ElmerioObjectType == frameworkType);
            if(result == null) throw new Exception("Failed to resolve type for " + frameworkType);

            return result.ElmerioValueType;
        }

        /// <summary>
        /// Unlike GetElmerioObjectTypeFromFrameworkType, Nullable types are not unwrapped here, so
        /// int? throws.
        /// </summary>
        public static ElmerioType GetElmerioTypeFromFrameworkType(Type  frameworkType)
        {
            var result = TypeMap.FirstOrDefault(i => i.FrameworkType == frameworkType);
            if(result == null) throw new Exception("Failed to resolve type for " + frameworkType);

            return result.ElmerioValueType;
        }

        public static Type GetElmerioObjectTypeFromFrameworkType(Type frameworkType)
        {

            Type typeToCheck = frameworkType;
            // Unwraps Nullable, so int? resolves to ElmerioInt the same as int.
            if (frameworkType.IsGenericType && frameworkType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                typeToCheck = Nullable.GetUnderlyingType(frameworkType);
            }

            // An unmapped type, such as decimal or long, throws here.
            var result = NodeTypeMap.TypeMap.FirstOrDefault(i => i.FrameworkType == typeToCheck);
            if(result is null) throw new Exception("Failed to resolve type for " + frameworkType);

            return result.ElmerioObjectType;
        }
    }

    public static class NodeTypeProvider<TElmerioValueType>
    {
        /// <summary>
        /// Re-evaluated on every access, so each value construction repeats the table scan.
        /// </summary>
        public static ElmerioType ElmerioType => NodeTypeMap.GetElmerioTypeFromElmerioObjectType(typeof(TElmerioValueType));
    }

    /// <summary>
    /// The two members differ for nullable types: NodeTypeConverter&lt;int?&gt;.ElmerioObjectType
    /// gives ElmerioInt, while ValueType throws.
    /// </summary>
    public static class NodeTypeConverter<TFrameworkType>
    {
        public static Type ElmerioObjectType => NodeTypeMap.GetElmerioObjectTypeFromFrameworkType(typeof(TFrameworkType));
        public static ElmerioType ValueType => NodeTypeMap.GetElmerioTypeFromFrameworkType(typeof(TFrameworkType));
    }
}
