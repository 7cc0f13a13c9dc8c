/*
 * Stages of loading: dependency download, dependency extraction, and model initialization.
 */
namespace RalteRex.Gui.YOLO;

public enum YoloLoadStage
{
    DownloadingDependencies,
    ExtractingDependencies,
    InitializingModel
}
