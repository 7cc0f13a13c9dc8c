/*
 * Wildcard patterns for the image file extensions the GUI works with.
 */
using System.Collections.Generic;

namespace RalteRex.Gui;

internal static class AppConstants
{
    public static List<string> SupportedImageExtensions = new()
    {
        "*.jpg", "*.jpeg", "*.bmp", "*.png", "*.tiff", "*.gif", "*.jfif", "*.webp"
    };
}
