/*
 * Builds a models folder on disk and checks that DetectionModelProvider lists each subfolder's
 * .onnx file as a model, with labels from labels.txt, and picks up a folder added before Refresh.
 */
using RalteRex.Common.Services;

namespace RalteRex.Tests.Common;

public class DetectionModelProviderTests
{
    [Fact]
    public void Lists_each_onnx_of_the_models_folder_with_its_labels_and_follows_Refresh()
    {
        var models = Path.Combine(TestRoot.Path, $"models-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(models, "CarsV2"));
        File.WriteAllBytes(Path.Combine(models, "CarsV2", "model.onnx"), []);
        // Blank lines are dropped and spaces trimmed, giving car and bus.
        File.WriteAllText(Path.Combine(models, "CarsV2", "labels.txt"), "car\n\n bus \n");
        File.WriteAllText(Path.Combine(models, "CarsV2", "training.json"), "{}");
        var provider = new DetectionModelProvider();
        var changes = 0;
        provider.ModelsChanged += (_, _) => changes++;

        provider.Initialize(models);
        var cars = Assert.Single(provider.AvailableDetectionModels);
        Assert.Equal(("CarsV2/model.onnx", "CarsV2"), (cars.Id, cars.Name));
        Assert.Equal(["car", "bus"], cars.Labels);
        // CarsV2 has a training.json and Base has none, and IsTrainedHere is expected true and
        // false for them.
        Assert.True(DetectionModelProvider.IsTrainedHere(cars));

        Directory.CreateDirectory(Path.Combine(models, "Base"));
        File.WriteAllBytes(Path.Combine(models, "Base", "rf.onnx"), []);
        provider.Refresh();
        Assert.Equal(["Base", "CarsV2"], provider.AvailableDetectionModels.Select(m => m.Name));
        Assert.Equal("Base", provider.DefaultModel!.Name);
        Assert.Empty(provider.DefaultModel.Labels);
        Assert.False(DetectionModelProvider.IsTrainedHere(provider.DefaultModel));
        // One ModelsChanged comes from Initialize and one from Refresh.
        Assert.Equal(2, changes);
    }
}
