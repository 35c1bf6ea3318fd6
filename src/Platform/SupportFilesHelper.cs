using Alignment;
using GalriNor.App.Models;

namespace Platform;

/// <summary>
/// Resolves and creates the per-user support-files folder layout.
/// </summary>
public static class SupportFilesHelper
{
    public static bool IsAndroidRuntime => OperatingSystem.IsAndroid();

    /// <summary>
    /// Returns the support-files root: the platform root on Android, otherwise the default user folder.
    /// </summary>
    public static string GetSupportFilesRoot(AppSettings settings, IPathProvider? storageService = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Ensures the Android settings object exists even on desktop, so callers can read it after
        // this call.
        settings.AndroidSupportFiles ??= new AndroidSupportFilesSettings();

        return IsAndroidRuntime ? StorageBootstrapper.SupportFilesRoot : GetDefaultSupportRoot(storageService);
    }

    /// <summary>Points support-file lookup at the Android root, or clears the custom root on other platforms.</summary>
    public static void ApplySupportRoot(AppSettings settings, IPathProvider? storageService = null)
    {
        // Off Android the custom root is cleared, so lookup falls back to the locator's own
        // default.
        if (!IsAndroidRuntime)
        {
            SupportFileLocator.SetCustomSupportRoot(null);
            return;
        }

        SupportFileLocator.SetCustomSupportRoot(GetSupportFilesRoot(settings, storageService));
    }

    /// <summary>Ensures the support-file settings exist and applies the Android defaults on Android.</summary>
    public static void EnsureSupportSettings(AppSettings settings, IPathProvider? storageService = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.AndroidSupportFiles ??= new AndroidSupportFilesSettings();
        if (!IsAndroidRuntime)
        {
            return;
        }

        StorageBootstrapper.ApplyAndroidDefaults(settings);
    }

    /// <summary>Creates the well-known support-files tree beneath an explicit root.</summary>
    public static void CreateSupportFolders(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);

        Directory.CreateDirectory(rootDirectory);
        foreach (var relativePath in WellKnownRelativeDirectories)
        {
            Directory.CreateDirectory(Path.Combine(rootDirectory, relativePath));
        }
    }

    /// <summary>Returns the default support-files folder under the user's documents.</summary>
    public static string GetDefaultSupportRoot(IPathProvider? storageService = null)
    {
        // The preferred root is always null here, so the documents folder path is the one used.
        var configurationRoot = GetPreferredUserStorageRootDirectory();
        if (!string.IsNullOrWhiteSpace(configurationRoot))
        {
            return Path.Combine(configurationRoot, "StandaloneCalc", "SupportFiles");
        }

        // For example, with a documents folder of /home/u/Documents this gives
        // /home/u/Documents/StandaloneCalc/SupportFiles.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "StandaloneCalc", "SupportFiles");
    }

    private static string? GetPreferredUserStorageRootDirectory() => null;

    /// <summary>
    /// Parent folders are listed before their children, although CreateDirectory also creates any
    /// missing parents. "Support.zip" is created as a folder.
    /// </summary>
    private static readonly string[] WellKnownRelativeDirectories =
    [
        "Support",
        "cal",
        "templates",
        "LayerMap",
        "SetupStandards",
        "SetupBuilder",
        "ColorMap",
        "SetupTrees",
        Path.Combine("SetupTrees", "Osfiles"),
        Path.Combine("SetupTrees", "ACAD"),
        "Terrain",
        "BlockRefLibrary",
        Path.Combine("BlockRefLibrary", "Image"),
        Path.Combine("BlockRefLibrary", "ACADBlocks"),
        Path.Combine("BlockRefLibrary", "TemplateRefs"),
        Path.Combine("BlockRefLibrary", "BlockRefs"),
        "Plugins",
        "Support.zip",
        "TextDataBase",
        "ArcadTextStyleFixes",
        "PKData",
        Path.Combine("PKData", "Features"),
        Path.Combine("PKData", "Research"),
        Path.Combine("PKData", "Layers")
    ];
}
