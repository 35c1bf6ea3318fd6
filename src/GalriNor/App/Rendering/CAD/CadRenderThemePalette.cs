/*
 * Turns Avalonia theme brush resources into SKColors for canvas drawing. On the UI thread, a key
 * is looked up in the application resources and then on the application itself, first for the
 * active theme variant and then with no variant. Only solid-colour brushes convert. The result, or
 * the fallback, is stored in a thread-safe cache. Calls from other threads never touch Avalonia
 * and only read that cache, so WarmColorCache must run on the UI thread first for those calls to
 * see theme colours.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using System.Collections.Concurrent;

namespace GalriNor.App.Rendering.CAD;

/// <summary>
/// CAD canvas rendering uses SKPaint, not Avalonia brushes. Translate the active
/// Avalonia theme brush into the small set of UI-owned colors the canvas needs.
/// </summary>
internal static class CadRenderThemePalette
{
    /// <summary>
    /// Keyed by resource key alone, not by theme variant. After a theme switch, a background thread
    /// keeps seeing the old colour until a UI-thread call overwrites the entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SKColor> colorCache = new();

    public static SKColor GetThemeColor(string key, SKColor fallback)
    {
        // Off the UI thread the result comes from the cache only. A key never resolved on the UI
        // thread yields the fallback.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            if (!colorCache.TryGetValue(key, out SKColor cached))
                return fallback;

            return cached;
        }
        
        var app = Application.Current;

        if (app is null)
            return fallback;

        var variant = app.ActualThemeVariant;

        // Lookup order: resources with the variant, resources without a variant, application with
        // the variant, application without a variant. The first success wins.
        SKColor color = TryResolveColor(app.Resources, key, variant, out SKColor value)
            || TryResolveColor(app.Resources, key, null, out value)
            || TryResolveColor(app, key, variant, out value)
            || TryResolveColor(app, key, null, out value)
            ? value
            : fallback;

        // The fallback is cached too, so later off-thread calls get the same value.
        colorCache[key] = color;
        return color;
    }

    /// <summary>
    /// Call on the UI thread before rendering off it so those keys the theme defines have cached
    /// values; on other threads it does nothing.
    /// </summary>
    public static void WarmColorCache(params string[] keys)
    {
        if (keys is null || Dispatcher.UIThread.CheckAccess() is false)
            return;

        var app = Application.Current;

        if (app is null)
            return;

        var variant = app.ActualThemeVariant;

        foreach (string key in keys)
        {
            if (!string.IsNullOrEmpty(key)
                && (TryResolveColor(app.Resources, key, variant, out SKColor value)
                    || TryResolveColor(app.Resources, key, null, out value)
                    || TryResolveColor(app, key, variant, out value)
                    || TryResolveColor(app, key, null, out value)))
            {
                // Keys that do not resolve leave any existing cache entry unchanged; null or empty
                // keys are skipped.
                colorCache[key] = value;
            }
        }
    }

    private static bool TryResolveColor(
        Application app,
        string key,
        ThemeVariant? themeVariant,
        out SKColor color)
    {
        if (app.TryGetResource(key, themeVariant, out object? resource)
            && TryConvert(resource, out color))
        {
            return true;
        }

        color = default;
        return false;
    }

    /// <summary>
    /// If the provider itself has no convertible value, its merged dictionaries are searched
    /// depth-first in order, and the first match returns.
    /// </summary>
    private static bool TryResolveColor(
        IResourceProvider provider,
        string key,
        ThemeVariant? themeVariant,
        out SKColor color)
    {
        if (provider.TryGetResource(key, themeVariant, out object? resource)
            && TryConvert(resource, out color))
        {
            return true;
        }

        if (provider is IResourceDictionary dictionary)
        {
            foreach (IResourceProvider merged in dictionary.MergedDictionaries)
            {
                if (TryResolveColor(merged, key, themeVariant, out color))
                    return true;
            }
        }

        color = default;
        return false;
    }

    private static bool TryConvert(object? resource, out SKColor color)
    {
        // Gradient or other non-solid brushes, and non-brush values, fail conversion, so the
        // caller moves on to the next lookup or to the fallback.
        if (resource is ISolidColorBrush brush)
        {
            color = new SKColor(
                brush.Color.R,
                brush.Color.G,
                brush.Color.B,
                brush.Color.A);

            return true;
        }

        color = default;
        return false;
    }
}
