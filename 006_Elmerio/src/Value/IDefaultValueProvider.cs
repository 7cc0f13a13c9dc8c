/*
 * Supplies a default IElmerioValue for each requested ElmerioType.
 */
namespace Elmerio.Value;

public interface IDefaultValueProvider
{
    IElmerioValue GetDefaultValue(ElmerioType type);
}
