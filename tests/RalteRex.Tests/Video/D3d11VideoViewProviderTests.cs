/*
 * Checks that building the Direct3D 11 view provider here throws PlatformNotSupportedException
 * naming the missing API.
 */
using RalteRex.VideoControl.D3D;

namespace RalteRex.Tests.Video;

public class D3d11VideoViewProviderTests
{
    [Fact]
    public void Creating_the_provider_without_d3d11_fails_with_a_clear_error()
    {
        var error = Assert.Throws<PlatformNotSupportedException>(() => new D3d11VideoViewProvider());
        Assert.Contains("Direct3D 11 is unavailable", error.Message);
    }
}
