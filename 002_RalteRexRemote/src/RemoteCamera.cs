namespace RalteRex.Remote;

/// <summary>
/// One configured camera as the remote sees it. Codec is null until the camera has reported its
/// stream; Width and Height are 0 then.
/// </summary>
public sealed record RemoteCamera(Guid Id, string Name, bool Online, string? Codec, int Width, int Height);
