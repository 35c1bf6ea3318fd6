using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;

namespace Alignment;

/// <summary>
/// Applies the application icon to top-level windows.
/// </summary>
public static class WindowIconHelper
{
    /// <summary>
    /// Cached for the life of the process; once a load succeeds, no later call reads the asset
    /// again.
    /// </summary>
    private static WindowIcon? ApplicationWindowIcon;

    /// <summary>
    /// Loads and caches the bundled application icon. Safe to call before any windows exist.
    /// </summary>
    public static void EnsureIcon()
    {
        _ = LoadIcon();
    }

    /// <summary>
    /// Assigns the application icon to <paramref name="window"/> when the platform supports it.
    /// </summary>
    public static void ApplyIcon(Window? window)
    {
        // Android is skipped entirely. An icon a window already has is kept rather than
        // overwritten.
        if (window is null || OperatingSystem.IsAndroid())
            return;

        var icon = LoadIcon();
        if (icon is not null && window.Icon is null)
            window.Icon = icon;
    }

    /// <summary>
    /// Applies the icon to all current and future <see cref="Window"/> instances created by classic-desktop lifetime.
    /// </summary>
    public static void ApplyIconToWindows(IClassicDesktopStyleApplicationLifetime lifetime)
    {
        if (OperatingSystem.IsAndroid())
            return;

        foreach (var window in lifetime.Windows)
            ApplyIcon(window);

        // Windows opened later get the icon only when the collection raises change events. The
        // handler is never removed, so calling this twice applies the icon twice per new window
        // (harmlessly, since ApplyIcon skips windows that already have one).
        if (lifetime.Windows is System.Collections.Specialized.INotifyCollectionChanged collectionChanged)
        {
            collectionChanged.CollectionChanged += OnWindowsChanged;
        }
    }

    private static void OnWindowsChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removals and resets arrive with no new items, so there is nothing to apply.
        if (e.NewItems is null)
            return;

        // Non-Window items become null and are ignored by ApplyIcon.
        foreach (var item in e.NewItems)
            ApplyIcon(item as Window);
    }

    private static WindowIcon? LoadIcon()
    {
        if (ApplicationWindowIcon is not null)
            return ApplicationWindowIcon;

        // Any failure to open or decode the asset leaves the cache null, so the next call tries
        // again.
        try
        {
            using var stream = AssetLoader.Open(new Uri(Localization.StringTable.bjD()));
            ApplicationWindowIcon = new WindowIcon(stream);
        }
        catch
        {
            ApplicationWindowIcon = null;
        }

        return ApplicationWindowIcon;
    }
}
