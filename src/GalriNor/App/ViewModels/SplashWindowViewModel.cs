/*
 * Exposes a product name and a version text, both read from application version metadata when the
 * object is constructed.
 */
#nullable enable
using global::Localization;

namespace GalriNor.App.ViewModels;

public sealed class SplashWindowViewModel
{
    private readonly string productName;
    private readonly string versionText;

    /// <summary>
    /// Loads the metadata through the provider and passes it to the other constructor.
    /// </summary>
    public SplashWindowViewModel()
        : this(global::Platform.AppInfoProvider.Load())
    {
    }

    public SplashWindowViewModel(global::Platform.AppVersionInfo appMetadata)
    {
        productName = appMetadata.ProductName;
        // Computed once, so later changes to the metadata or the string table won't show.
        versionText = StringTable.bGo() + appMetadata.EffectiveDisplayVersion;
    }

    public string ProductName => productName;

    public string VersionText => versionText;
}
