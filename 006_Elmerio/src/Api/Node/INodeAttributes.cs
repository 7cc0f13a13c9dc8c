using MessagePack;

namespace Elmerio.Api.Node;

/// <summary>
/// Extra data of range and enum nodes. The Union keys are wire tags and must stay fixed.
/// </summary>
[Union(0, typeof(RangeNodeAttributes))]
[Union(1, typeof(EnumNodeAttributes))]
public interface INodeAttributes
{
}
