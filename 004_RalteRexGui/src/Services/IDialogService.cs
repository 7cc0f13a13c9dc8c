/*
 * Declares the app's awaitable dialogs: open and save file pickers that return a path or null,
 * camera add and edit dialogs, confirm and info prompts, and a camera-set dialog seeded with a
 * name and grid layout.
 */
using System.Threading.Tasks;
using RalteRex.Gui.AddCamera.ViewModels;
using RalteRex.Gui.Configuration;
using RalteRex.Gui.Configuration.Cameras;
using RalteRex.Gui.ViewModels.Dialogs;

namespace RalteRex.Gui.Services;

public interface IDialogService
{
    /// <summary>
    /// The result is nullable, so callers must handle a null path before using it.
    /// </summary>
    Task<string?> OpenFileDialog(string title,string sugestedFileName, string extension,string extensionDescription);
    Task<string?> SaveFileDialog(string title,string sugestedFileName, string extension,string extensionDescription);

    Task<EditCameraResult> ShowAddCameraAsync(CameraConfig config);
    Task<EditCameraResult> ShowEditCameraAsync(CameraConfig config, bool showPreview = true);

    Task<bool> ShowConfirmAsync(string title, string message,
        string ok = "OK", string cancel = "Cancel");

    Task ShowInfoAsync(string title, string message, string ok = "OK");

    Task<CameraSetDialogResult> ShowCameraSetDialogAsync(
        string title,
        string saveButtonText,
        string initialName,
        GridLayout initialLayout);
}
