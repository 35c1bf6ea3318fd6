using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using CloudSync2;
using SkiaSharp;

namespace Platform;

/// <summary>
/// Provides app-local font access for rendering paths.
///
/// Font families are resolved from font files shipped with the app before
/// falling back to the system font registry.
/// </summary>
public sealed class FontManager
{
    // Style names, as GetStyleName gives them for a typeface.
    public const string RegularStyle = "Regular";
    public const string BoldStyle = "Bold";
    public const string ItalicStyle = "Italic";
    public const string BoldItalicStyle = "BoldItalic";

    // Families the text style dialog offers as portable fallbacks, and the style a drawing without
    // styles starts from.
    public const string DefaultFontFamily = DefaultLabelFontSettings.FontFamily;
    public const string ArialFontFamily = "Arial";
    public const string CalibriFontFamily = "Calibri";
    public const string IsocpFontFamily = "isocp";
    public const string Isocpeur1FontFamily = "isocpeur";
    public const string Isocp1FontFamily = "isocp1";
    public const string FallbackStandardShapeFontFamily = "txt";
    public const string FallbackStandardStyle = "Standard";

    /// <summary>
    /// Lock guarding creation of the process-wide instance.
    /// </summary>
    private static readonly object sharedSyncRoot = new();
    /// <summary>
    /// Process-wide font manager.
    /// </summary>
    private static FontManager? shared;
    /// <summary>
    /// Lock for font catalog and typeface-cache updates.
    /// </summary>
    private readonly object syncRoot = new();
    /// <summary>
    /// Loaded font files keyed by normalized family and style.
    /// </summary>
    private readonly Dictionary<string, FontFileRecord> variantsByStyleKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loaded font files keyed by normalized family name.
    /// </summary>
    private readonly Dictionary<string, FontFileRecord> variantsByFamilyKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Loaded font files keyed by normalized file stem.
    /// </summary>
    private readonly Dictionary<string, FontFileRecord> variantsByStemKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reused SkiaSharp typefaces keyed by resolved family/style request.
    /// </summary>
    private readonly Dictionary<string, SKTypeface> typefaceByRequest = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Supplies the base folders that are searched for font assets.
    /// </summary>
    private readonly SupportFileLocator assetLocator;
    /// <summary>
    /// Whether this runtime has scanned app assets during the current lifetime.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// Gets the lazily constructed process-wide font manager.
    /// </summary>
    public static FontManager Shared
    {
        get
        {
            lock (sharedSyncRoot)
            {
                // Creation happens under a lock, so concurrent first reads all get the same
                // instance.
                return shared ??= new FontManager();
            }
        }
    }

    /// <summary>
    /// Initializes the runtime with an optional base-directory strategy.
    /// </summary>
    public FontManager(SupportFileLocator? assetLocator = null)
    {
        this.assetLocator = assetLocator ?? SupportFileLocator.Shared;
    }

    /// <summary>
    /// Gets the font filenames currently loaded from the app-local font directory.
    /// </summary>
    public IReadOnlyList<string> LoadedFontFiles
    {
        get
        {
            EnsureInitialized();
            lock (syncRoot)
            {
                // Several stems can point at one record, so paths are de-duplicated before
                // sorting.
                return variantsByStemKey.Values
                    .Select(static variant => variant.Path)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Gets the available family names in a stable, display-friendly order.
    /// </summary>
    public IReadOnlyList<string> AvailableFontFamilies
    {
        get
        {
            EnsureInitialized();
            lock (syncRoot)
            {
                // Common system families are always listed, even when no app-local file supplies
                // them, so pickers never come back empty.
                var families = new SortedSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    DefaultLabelFontSettings.FontFamily,
                    "Arial",
                    "Segoe UI",
                    "DejaVu Sans",
                    "Liberation Sans",
                    "Noto Sans",
                    "Consolas",
                    "Courier New",
                };

                foreach (FontFileRecord variant in variantsByFamilyKey.Values)
                {
                    families.Add(variant.FamilyName);
                }
                // File stems are also listed so a font can be chosen by its file name as well as
                // its embedded family name.
                foreach (FontFileRecord variant in variantsByStemKey.Values)
                {
                    families.Add(Path.GetFileNameWithoutExtension(variant.Path));
                }

                return families.ToList();
            }
        }
    }

    /// <summary>
    /// Clears any previously loaded state and repopulates the app-local font runtime.
    /// </summary>
    public void ClearCache()
    {
        // Caches are emptied and the flag reset under one lock, so no caller sees a half-cleared
        // catalog marked as initialized.
        lock (syncRoot)
        {
            variantsByStyleKey.Clear();
            variantsByFamilyKey.Clear();
            variantsByStemKey.Clear();
            // Cached typefaces are dropped here but not disposed.
            typefaceByRequest.Clear();
            initialized = false;
        }

        EnsureInitialized();
    }

    /// <summary>
    /// Resolves the best SkiaSharp typeface for the requested family and style.
    ///
    /// Exact font paths are preferred over system family-name fallback.
    /// </summary>
    public SKTypeface GetTypeface(string? fontFamily, string? fontStyle = null)
    {
        EnsureInitialized();

        FontRequestKey request = FontRequestKey.Create(fontFamily, fontStyle);
        // The lock is released before the typeface is created, so file loading never blocks other
        // lookups; two threads may therefore both create one for the same key.
        lock (syncRoot)
        {
            if (typefaceByRequest.TryGetValue(request.FamilyAndStyleKey, out SKTypeface? cachedTypeface))
            {
                return cachedTypeface;
            }
        }

        SKTypeface createdTypeface = CreateTypeface(request);
        lock (syncRoot)
        {
            // Another thread may have cached this key meanwhile, so the first stored typeface wins
            // and the duplicate is disposed. The shared default typeface is never disposed,
            // because other requests may hold it.
            if (typefaceByRequest.TryGetValue(request.FamilyAndStyleKey, out SKTypeface? cachedTypeface))
            {
                if (!ReferenceEquals(cachedTypeface, createdTypeface) && !ReferenceEquals(createdTypeface, SKTypeface.Default))
                {
                    createdTypeface.Dispose();
                }
                return cachedTypeface;
            }

            typefaceByRequest[request.FamilyAndStyleKey] = createdTypeface;
            return createdTypeface;
        }
    }

    private SKTypeface CreateTypeface(FontRequestKey request)
    {
        // An app-local file is tried first; on a recoverable I/O failure or a null result, the
        // system family lookup runs instead.
        if (TryResolveFontPath(request, out string? fontPath))
        {
            try
            {
                SKTypeface? exactTypeface = SKTypeface.FromFile(fontPath);
                if (exactTypeface is not null)
                {
                    return exactTypeface;
                }
            }
            catch (Exception ex) when (IsRecoverableIoException(ex))
            {
                AppLogger.LogException(ex, "Loading app-local font for " + request.Family + " from " + fontPath);
            }
        }

        // The system lookup uses normal width only; when it yields null, the default typeface is
        // returned, so this never returns null.
        return SKTypeface.FromFamilyName(request.Family, request.Weight, SKFontStyleWidth.Normal, request.Slant)
            ?? SKTypeface.Default;
    }

    /// <summary>
    /// Returns one loaded app-local font file path when available.
    /// </summary>
    public string GetFontFilePath(string? fontFamily, string? fontStyle = null)
    {
        EnsureInitialized();

        FontRequestKey request = FontRequestKey.Create(fontFamily, fontStyle);
        // An empty string means no app-local file matched; system fonts are never reported here.
        return TryResolveFontPath(request, out string? fontPath)
            ? fontPath!
            : string.Empty;
    }

    /// <summary>
    /// Returns the user-facing family name for a requested family.
    ///
    /// File stems are mapped to the family name embedded in the loaded font file.
    /// </summary>
    public string ResolveFamilyName(string? requestedFamily)
    {
        EnsureInitialized();

        // Whitespace or a null request maps to the default label family.
        string familyKey = NormalizeFamilyKey(requestedFamily);
        if (string.IsNullOrWhiteSpace(familyKey))
        {
            return DefaultLabelFontSettings.FontFamily;
        }

        lock (syncRoot)
        {
            // An unknown family is returned trimmed but not normalized, keeping the caller's
            // spelling.
            return variantsByFamilyKey.TryGetValue(familyKey, out FontFileRecord? variant)
                ? variant.FamilyName
                : (requestedFamily ?? string.Empty).Trim();
        }
    }

    /// <summary>
    /// Indicates whether the requested family is available in the app-local runtime.
    /// </summary>
    public bool HasFontFamily(string? fontFamily)
    {
        EnsureInitialized();
        string familyKey = NormalizeFamilyKey(fontFamily);
        if (string.IsNullOrWhiteSpace(familyKey))
        {
            return false;
        }

        lock (syncRoot)
        {
            // A stem match counts as available, so "Foo-Bold.ttf" matches the request "FooBold".
            return variantsByFamilyKey.ContainsKey(familyKey)
                || variantsByStemKey.ContainsKey(familyKey);
        }
    }

    private bool TryResolveFontPath(FontRequestKey request, out string? fontPath)
    {
        lock (syncRoot)
        {
            // Lookup order is family plus style, then family alone (any style), then file stem. So
            // a request for a bold style that was never loaded still gets some file of that
            // family.
            if (variantsByStyleKey.TryGetValue(request.FamilyAndStyleKey, out FontFileRecord? styleVariant))
            {
                fontPath = styleVariant.Path;
                return true;
            }

            if (variantsByFamilyKey.TryGetValue(request.FamilyKey, out FontFileRecord? familyVariant))
            {
                fontPath = familyVariant.Path;
                return true;
            }

            if (variantsByStemKey.TryGetValue(request.FamilyKey, out FontFileRecord? stemVariant))
            {
                fontPath = stemVariant.Path;
                return true;
            }

            fontPath = string.Empty;
            return false;
        }
    }

    private void EnsureInitialized()
    {
        lock (syncRoot)
        {
            if (initialized)
            {
                return;
            }

            // The flag is set before scanning, so a scan that throws is not retried until
            // ClearCache runs. The scan holds the lock, so other calls wait until it finishes.
            initialized = true;

            // Roots are scanned in order, and registration keeps the first file per key, so
            // earlier roots take precedence.
            foreach (string candidateBase in assetLocator.SupportRoots())
            {
                string fontDirectory = Path.Combine(candidateBase, DefaultLabelFontSettings.FontSearchDirectory);
                if (!Directory.Exists(fontDirectory))
                {
                    continue;
                }

                foreach (string fontPath in EnumerateSupportedFontFiles(fontDirectory))
                {
                    RegisterFontFile(fontPath);
                }
            }
        }
    }

    private void RegisterFontFile(string fontPath)
    {
        try
        {
            using SKTypeface? typeface = SKTypeface.FromFile(fontPath);
            if (typeface is null || string.IsNullOrWhiteSpace(typeface.FamilyName))
            {
                return;
            }

            var variant = new FontFileRecord(
                fontPath,
                typeface.FamilyName,
                GetStyleName(typeface.FontWeight, typeface.FontSlant),
                typeface.FontWeight,
                typeface.FontSlant);
            string familyKey = NormalizeFamilyKey(variant.FamilyName);
            string stemKey = NormalizeFamilyKey(Path.GetFileNameWithoutExtension(fontPath));
            string styleKey = FontRequestKey.Create(variant.FamilyName, variant.StyleName).FamilyAndStyleKey;
            // TryAdd keeps the first file seen for each key. For example, the first style of a
            // family that loads becomes that family's default for style-less lookups.
            variantsByFamilyKey.TryAdd(familyKey, variant);
            variantsByStyleKey.TryAdd(styleKey, variant);
            variantsByStemKey.TryAdd(stemKey, variant);
        }
        catch (Exception ex) when (IsRecoverableIoException(ex))
        {
            AppLogger.LogException(ex, "Registering app-local font from " + fontPath);
        }
    }

    private static IEnumerable<string> EnumerateSupportedFontFiles(string fontDirectory)
    {
        foreach (string filePath in Directory.EnumerateFiles(fontDirectory, "*.*", SearchOption.TopDirectoryOnly))
        {
            string extension = Path.GetExtension(filePath);
            if (extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".otf", StringComparison.OrdinalIgnoreCase))
            {
                yield return filePath;
            }
        }
    }

    private static string GetStyleName(int weight, SKFontStyleSlant slant)
    {
        // Any weight of Bold (700) or above counts as bold; oblique is folded into italic so it
        // shares a key with italic.
        bool bold = weight >= (int)SKFontStyleWeight.Bold;
        bool italic = slant == SKFontStyleSlant.Italic || slant == SKFontStyleSlant.Oblique;
        return bold && italic ? "BoldItalic"
            : bold ? "Bold"
            : italic ? "Italic"
            : "Regular";
    }

    private static bool IsRecoverableIoException(Exception ex)
    {
        return ex is IOException
            or UnauthorizedAccessException
            or NotSupportedException
            or ArgumentException
            or InvalidOperationException;
    }

    /// <summary>
    /// Normalizes one family-ish token into a stable lookup key.
    /// </summary>
    private static string NormalizeFamilyKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string normalized = value.Trim();
        // Anything with a dot-extension is cut to its stem, so "Roboto.ttf" and "Roboto" give the
        // same key.
        if (Path.HasExtension(normalized))
        {
            normalized = Path.GetFileNameWithoutExtension(normalized);
        }

        // Spaces, hyphens and underscores are removed so "Noto Sans", "Noto-Sans" and "Noto_Sans"
        // share the key "NotoSans". Case is handled by the dictionaries' ignore-case comparer.
        return normalized
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// One loaded font file known to the per-process font cache.
    /// </summary>
    private sealed record FontFileRecord(
        string Path,
        string FamilyName,
        string StyleName,
        int Weight,
        SKFontStyleSlant Slant);

    /// <summary>
    /// Normalized font request used for exact file, family, and style lookups.
    /// </summary>
    private readonly record struct FontRequestKey(
        string Family,
        string FamilyKey,
        string StyleKey,
        string FamilyAndStyleKey,
        SKFontStyleWeight Weight,
        SKFontStyleSlant Slant)
    {
        /// <summary>
        /// Normalizes one lookup request into collection keys, logical weight, and slant.
        /// </summary>
        public static FontRequestKey Create(string? fontFamily, string? fontStyle)
        {
            // Only the stem of the family is kept, so a path or file name can be passed as the
            // family.
            string normalizedFamily = string.IsNullOrWhiteSpace(fontFamily)
                ? DefaultLabelFontSettings.FontFamily
                : Path.GetFileNameWithoutExtension(fontFamily.Trim());
            string normalizedStyle = string.IsNullOrWhiteSpace(fontStyle)
                ? "Regular"
                : fontStyle.Trim();
            // The style is matched by substring: "SemiBold" counts as bold and "Light" as regular.
            // Only two weights and two slants can result.
            bool wantsBold = normalizedStyle.Contains("Bold", StringComparison.OrdinalIgnoreCase);
            bool wantsItalic = normalizedStyle.Contains("Italic", StringComparison.OrdinalIgnoreCase)
                || normalizedStyle.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
            var weight = wantsBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
            var slant = wantsItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            string normalizedStyleKey = GetStyleName((int)weight, slant);
            string familyKey = NormalizeFamilyKey(normalizedFamily);
            return new FontRequestKey(
                normalizedFamily,
                familyKey,
                NormalizeFamilyKey(normalizedStyleKey),
                familyKey + "-" + NormalizeFamilyKey(normalizedStyleKey),
                weight,
                slant);
        }
    }
}
