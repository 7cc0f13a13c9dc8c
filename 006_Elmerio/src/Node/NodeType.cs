namespace Elmerio.Node;

/// <summary>
/// Declaration order gives each member its numeric value, so new node types belong at the end.
/// </summary>
public enum NodeType
{
    /// <summary>
    /// The node is a basic value, like a digital or analog value, or a single number
    /// </summary>
    BasicValue,
    
    /// <summary>
    /// The node is a range type (min/max) that can be used to easily show a graphical range
    /// </summary>
    Range,
    
    /// <summary>
    /// The node is an enumerator value that has a finite list of possible outcomes
    /// </summary>
    Enum,
    
    /// <summary>
    /// The node is a function, which means that it has a dynamic properties or other detail and is not
    /// static throughout the lifetime of the node. 
    /// </summary>
    Function,

    /// <summary>
    /// A plain input such as an on/off switch: the same wire value as BasicValue.
    /// </summary>
    Input = BasicValue,
}
