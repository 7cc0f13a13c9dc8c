/*
 * Options for ordering images by age or box count and filtering photos by detection results.
 */
namespace RalteRex.Gui.Training.ViewModels;

public enum ImageSortOrder
{
    Newest = 0,
    Oldest = 1,
    MostBoxes = 2,
    FewestBoxes = 3
}

public enum PhotoFilter
{
    All = 0,
    WithDetections = 1,
    WithoutDetections = 2,
    NotRun = 3
}
