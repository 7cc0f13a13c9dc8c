using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(RalteRex.Tests.HeadlessApp))]

namespace RalteRex.Tests;

/// <summary>
/// The Avalonia app behind [AvaloniaFact] tests: headless windows drawn through Skia, so a test can
/// read back the pixels a control rendered.
/// </summary>
public class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
