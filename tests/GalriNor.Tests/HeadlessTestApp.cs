using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GalriNor.Tests.HeadlessTestApp))]

namespace GalriNor.Tests;

/// <summary>
/// The headless UI tests run inside the program's own application (its App.axaml themes and
/// resources, its framework start-up) on Avalonia's headless platform.
/// </summary>
public static class HeadlessTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GalriNor.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
