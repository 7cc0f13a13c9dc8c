/*
 * Copies any sequence, in order, into a new item-compared ConfigList.
 */
namespace RalteRex.Common.Configuration;

public static class ConfigListExtensions
{
    public static ConfigList<T> ToConfigList<T>(this IEnumerable<T> items) => new(items);
}
