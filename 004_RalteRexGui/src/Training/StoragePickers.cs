/*
 * Wraps the storage provider of the desktop main window to show native pickers for images and
 * folders, and returns local filesystem paths as plain strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace RalteRex.Gui.Training;

internal static class StoragePickers {
    public static readonly FilePickerFileType Images = new("Images") {
        Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" }
    };

    /// <summary>
    /// Resolves to null when the app is not running under a classic desktop lifetime or has no main
    /// window. Both pickers then return an empty result without showing any dialog.
    /// </summary>
    private static IStorageProvider? Provider =>
        TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow)?.StorageProvider;

    /// <summary>Opens a multi-select image picker; returns local filesystem paths.</summary>
    public static async Task<IReadOnlyList<string>> PickImagesAsync() {
        var provider = Provider;
        if (provider is null)
            return [];

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions {
            Title = "Add images",
            AllowMultiple = true,
            FileTypeFilter = [Images, FilePickerFileTypes.All]
        });
        // Files without a local path are dropped, so the list can be shorter than the selection.
        // Cancelling gives an empty list.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    /// <summary>Opens a folder picker; returns the chosen folder's local path, or null if cancelled.</summary>
    public static async Task<string?> PickFolderAsync(string title) {
        var provider = Provider;
        if (provider is null)
            return null;

        var folder = (await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
            Title = title,
            AllowMultiple = false
        })).FirstOrDefault();

        return folder?.TryGetLocalPath();
    }
}
