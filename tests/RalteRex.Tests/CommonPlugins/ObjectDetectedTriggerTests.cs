/*
 * The first test creates a model folder, loads an object-detected trigger on the fake camera, and
 * drives its layer. It checks that Load copies the config onto the layer, that the trigger
 * activates only for an active "person", and that it stays active after the detections disappear
 * within its 5000 hold time. The second test steps a ParkedObjectFilter through times counted from
 * one start point. It checks when a still track is dropped and when it counts again.
 */
using System.Drawing;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Models.ObjectDetection.Tracking;
using RalteRex.Common.Services;
using RalteRex.CommonPlugins.Triggers.ObjectDetected;

namespace RalteRex.Tests.CommonPlugins;

public class ObjectDetectedTriggerTests
{
    /// <summary>
    /// IsActive is set from inZone, and the trigger test treats it as the in-zone flag.
    /// </summary>
    private static Prediction Person(bool inZone) => new()
    {
        Label = "person", Confidence = 0.9, Rect = new RectangleF(0.4f, 0.3f, 0.2f, 0.4f),
        TrackId = 1, MotionRate = 0.5f, MotionState = ObjectMotionState.Moving, IsActive = inZone,
    };

    [Fact]
    public async Task Activates_on_the_wanted_label_inside_the_zone_and_holds_while_it_is_gone()
    {
        // The provider is pointed at a folder holding one model, Coco, with an empty onnx file and
        // a two-label list. Its DefaultModel id is then used in the config.
        var models = Path.Combine(TestRoot.Path, "od-models");
        Directory.CreateDirectory(Path.Combine(models, "Coco"));
        File.WriteAllBytes(Path.Combine(models, "Coco", "model.onnx"), []);
        File.WriteAllLines(Path.Combine(models, "Coco", "labels.txt"), ["person", "car"]);
        var provider = new DetectionModelProvider();
        provider.Initialize(models);
        var camera = new FakeCamera();
        var trigger = new ObjectDetectedTriggerModel(new ObjectDetectedTriggerConfig
        {
            Id = Guid.NewGuid(), ModelId = provider.DefaultModel!.Id, MinimumConfidence = 0.5f, Objects = ["person"],
            SelectedZone = "Door", MinimumActivationTime = 5000, DetectionInterval = 100, InvertOutput = false,
        }, camera, provider);

        await trigger.Load(TestContext.Current.CancellationToken);
        var layer = camera.Layer!;
        Assert.Equal(["person"], layer.LabelFilter);
        // Load is expected to copy MinimumConfidence and SelectedZone onto the layer, and the
        // Objects list onto LabelFilter.
        Assert.Equal((0.5f, "Door"), (layer.Confidence, layer.SelectedZone));

        layer.Detect(Person(inZone: false));
        Assert.False(trigger.Result);
        layer.Detect(Person(inZone: true));
        Assert.True(trigger.Result);
        Assert.Equal(["person"], trigger.ActiveObjectLabels);
        // After activation the layer's interval is expected to be zero, not the configured 100.
        Assert.Equal(TimeSpan.Zero, layer.ObjectDetectionInterval);

        // An empty detection keeps the trigger active, because the 5000 hold time has not run out.
        layer.Detect();
        Assert.True(trigger.Result);
    }

    [Fact]
    public void A_track_standing_still_for_the_park_time_is_left_out_until_it_moves_or_comes_back()
    {
        var filter = new ParkedObjectFilter();
        var t0 = DateTime.Now;
        // Each step prunes and then evaluates track 7 at the same offset from t0, with a motion
        // threshold of 0.1. It returns whether the filter left the prediction active.
        bool ActiveAfter(TimeSpan at, float motionRate)
        {
            var prediction = new Prediction { TrackId = 7, MotionRate = motionRate, IsActive = true };
            filter.Prune(t0 + at);
            filter.Evaluate(prediction, 0.1f, t0 + at);
            return prediction.IsActive;
        }

        var park = ParkedObjectFilter.ParkAfter;
        Assert.True(ActiveAfter(TimeSpan.Zero, 0));
        // A motion rate of 0.05 is below 0.1, so the track still counts as standing still, but it
        // has not yet been still for ParkAfter.
        Assert.True(ActiveAfter(park - TimeSpan.FromSeconds(1), 0.05f));
        // The track has been still since t0, so reaching ParkAfter leaves it out.
        Assert.False(ActiveAfter(park, 0));
        // A motion rate of 0.5 is above the threshold, so the track counts again and its still
        // time starts over from here.
        Assert.True(ActiveAfter(park + TimeSpan.FromSeconds(1), 0.5f));
        // Still since park + 1 s, the track reaches park × 2 + 1 s exactly ParkAfter later and is
        // left out again.
        Assert.False(ActiveAfter(park * 2 + TimeSpan.FromSeconds(1), 0));
        // With no evaluation for more than ForgetAfter, Prune drops the track. The same still
        // track then counts as new and active.
        Assert.True(ActiveAfter(park * 2 + ParkedObjectFilter.ForgetAfter + TimeSpan.FromSeconds(2), 0));
    }
}
