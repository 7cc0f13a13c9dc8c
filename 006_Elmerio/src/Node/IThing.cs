namespace Elmerio.Node;

/// <summary>
/// Defines a thing
/// </summary>
public interface IThing
{
    /// <summary>
    /// The numeric ID of the thing in the cloud
    /// </summary>
    int Id { get; }
    
    /// <summary>
    /// Thing token
    /// </summary>
    string Token { get; }
    
    /// <summary>
    /// Name of the thing
    /// </summary>
    string Name { get; }
}
