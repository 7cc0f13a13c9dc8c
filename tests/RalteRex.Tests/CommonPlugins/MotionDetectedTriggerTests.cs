/*
 * Feeds a motion trigger two 160×120 frames through the fake camera's video branch: first all
 * dark, then with its top-left quarter white. It checks that the trigger activates, its motion
 * level, which cells of the 4×4 grid light up, the single active region, and that one tick later,
 * with a hold time of zero, the trigger is inactive again.
 */
using RalteRex.CommonPlugins.Triggers.MotionDetected;

namespace RalteRex.Tests.CommonPlugins;

public class MotionDetectedTriggerTests
{
    private const int Width = 160, Height = 120;

    /// <summary>A black frame, with its top-left quarter white when <paramref name="lit"/>.</summary>
    private static RgbFrame Frame(bool lit)
    {
        // For a lit frame, each of the top 60 rows has its first 80 pixels (240 bytes) set to 255.
        // Because `lit` is part of the loop condition, an unlit frame skips the loop.
        var pixels = new byte[Width * Height * 3];
        for (var y = 0; lit && y < Height / 2; y++)
            Array.Fill(pixels, (byte)255, y * Width * 3, Width / 2 * 3);
        return new RgbFrame(Width, Height, pixels);
    }

    [Fact]
    public async Task A_changed_patch_lights_its_grid_cells_and_activates_until_the_hold_time_ends()
    {
        var camera = new FakeCamera();
        var id = Guid.NewGuid();
        // Load is expected to request the video branch that camera.Branch exposes below.
        var trigger = new MotionDetectedModel(new MotionDetectedConfig { Id = id, GridColumns = 4, GridRows = 4, MinimumActivationTime = 0 }, camera);
        await trigger.Load(TestContext.Current.CancellationToken);

        camera.Branch!.Deliver(Frame(lit: false));
        Assert.False(trigger.Result);
        camera.Branch.Deliver(Frame(lit: true));

        Assert.True(trigger.Result);
        Assert.Equal(0.5, trigger.CurrentMotionLevel, 3);
        var grid = camera.Grids[id]!;
        for (var row = 0; row < 4; row++)
            for (var col = 0; col < 4; col++)
                Assert.Equal(col < 2 && row < 2 ? 1f : 0f, grid[col, row]);
        var region = Assert.Single(trigger.ActiveRegions);
        // The patch centre is (40, 30) pixels, which is (40/160, 30/120) = (0.25, 0.25) in
        // normalised coordinates.
        Assert.Equal((0.25f, 0.25f), (region.CenterX, region.CenterY));

        // With MinimumActivationTime 0, a single tick without fresh motion is enough to end the
        // activation.
        trigger.OnTick100Ms();
        Assert.False(trigger.Result);
    }
}
