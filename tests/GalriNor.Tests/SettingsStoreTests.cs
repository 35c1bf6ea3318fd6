using GalriNor.App.Models;
using Platform;
using Xunit;

namespace GalriNor.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, not in parallel with each other.
/// </summary>
[Collection(UserFolderCollection.Name)]
public class SettingsStoreTests
{
    /// <summary>
    /// Settings saved by the default store land under the user's folder and load back.
    /// </summary>
    [Fact]
    public void SavedSettingsLoadBackFromTheUserFolder()
    {
        using var home = new UserFolderScope();
        var store = new SettingsStore();
        // Checks the path sits under the scoped root before saving, so the save lands in the
        // scoped folder.
        Assert.StartsWith(home.Root, store.SettingsPath);

        var settings = new AppSettings
        {
            ToolbarSize = "Large",
            CanvasTheme = AppThemeConverter.DefaultDarkThemeName,
            CrosshairPercent = 55,
            RecentFiles = ["/data/lot 12.dxf"],
        };
        settings.GridSettings.GridXSpacing = 12.5;
        store.Save(settings);

        // A fresh store reads from the file, so this checks the saved file itself.
        AppSettings loaded = new SettingsStore().Load();
        Assert.Equal("Large", loaded.ToolbarSize);
        Assert.Equal(AppThemeConverter.DefaultDarkThemeName, loaded.CanvasTheme);
        Assert.Equal(55, loaded.CrosshairPercent);
        Assert.Equal(["/data/lot 12.dxf"], loaded.RecentFiles);
        Assert.Equal(12.5, loaded.GridSettings.GridXSpacing);
    }

    /// <summary>
    /// A missing or malformed file gives defaults; values outside the allowed set and missing
    /// sections are put back to defaults on load.
    /// </summary>
    [Fact]
    public void BadOrMissingSettingsFallBackToDefaults()
    {
        using var home = new UserFolderScope();
        var store = new SettingsStore();
        var defaults = new AppSettings();

        Assert.Equal(defaults.ToolbarSize, store.Load().ToolbarSize);

        Directory.CreateDirectory(Path.GetDirectoryName(store.SettingsPath)!);
        // Truncated JSON must give defaults rather than throw.
        File.WriteAllText(store.SettingsPath, "{ \"toolbarSize\": ");
        Assert.Equal(defaults.CrosshairPercent, store.Load().CrosshairPercent);

        // Lowercase "large" and theme "System" are not accepted and fall back to defaults, while
        // the valid crosshairPercent 30 is kept.
        File.WriteAllText(store.SettingsPath,
            "{ \"toolbarSize\": \"large\", \"canvasTheme\": \"System\", \"gridSettings\": null, \"crosshairPercent\": 30 }");
        AppSettings loaded = store.Load();
        Assert.Equal(30, loaded.CrosshairPercent);
        Assert.Equal("Small", loaded.ToolbarSize);
        Assert.Equal(AppThemeConverter.DefaultDarkThemeName, loaded.CanvasTheme);
        Assert.NotNull(loaded.GridSettings);
    }
}
