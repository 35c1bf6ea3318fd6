using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(GalriNor.Tests.HeadlessTestApp))]

namespace GalriNor.Tests;

/// <summary>
/// The application the headless UI tests run in: the Fluent theme on the headless platform, without
/// the program's own startup.
/// </summary>
public class HeadlessTestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
