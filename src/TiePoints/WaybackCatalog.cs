/*
 * Reads the Esri Wayback catalog to find the newest imagery release, then asks that release's
 * metadata service which imagery covers a point. GetLatestReleaseAsync downloads the catalog JSON,
 * lets ParseLatestRelease pick the newest usable entry, and caches it in the shared instance for
 * twelve hours, with a semaphore serializing refreshes. GetTileTemplateAsync sends a point query
 * to the release's MetadataUrl, and ParseTileTemplate turns the first usable feature into a
 * "/tile/..." path. Network and parse failures fall back to the cached release or null, while
 * cancellation always propagates.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Localization;

namespace TiePoints;

/// <summary>
/// Loads historical ArcGIS World Imagery snapshots from the public Esri Wayback catalog.
/// </summary>
public sealed class WaybackCatalog
{
    public const string CatalogUrl = "https://s3-us-west-2.amazonaws.com/config.maptiles.arcgis.com/waybackconfig.json";

    private static readonly WaybackCatalog SharedInstance = new();
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(12);

    /// <summary>
    /// Only one caller at a time downloads the catalog; others wait and then reuse what it stored.
    /// </summary>
    private readonly SemaphoreSlim mutex = new(1, 1);
    private ImageryRelease? cache;
    private DateTime cacheTimestampUtc;

    public static WaybackCatalog Shared => SharedInstance;

    /// <summary>
    /// Returns the newest catalog entry that has a valid metadata URL and release date.
    /// </summary>
    public async Task<ImageryRelease?> GetLatestReleaseAsync(HttpClient httpClient, CancellationToken cancellationToken)
    {
        // Lock-free fast path for a fresh cache; the check is repeated under the lock below.
        if (cache is not null && DateTime.UtcNow - cacheTimestampUtc < CacheLifetime)
        {
            return cache;
        }

        await mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed the cache while this one waited on the semaphore.
            if (cache is not null && DateTime.UtcNow - cacheTimestampUtc < CacheLifetime)
            {
                return cache;
            }

            ImageryRelease? result;
            try
            {
                string json = await httpClient.GetStringAsync(StringTable.eaO(), cancellationToken).ConfigureAwait(false);
                ImageryRelease? latest = ParseLatestRelease(json);
                // Only a successful parse resets the timestamp, so an unusable catalog returns the
                // stale cache and the next call tries again.
                if (latest is not null)
                {
                    cache = latest;
                    cacheTimestampUtc = DateTime.UtcNow;
                }

                result = latest ?? cache;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the catch-all below does not turn it into a cached
                // result.
                throw;
            }
            catch
            {
                // HTTP and JSON failures return the previous release, which is null before any
                // success.
                result = cache;
            }

            return result;
        }
        finally
        {
            mutex.Release();
        }
    }

    /// <summary>
    /// Parses an Esri Wayback catalog and selects the newest usable release by item date.
    /// </summary>
    internal static ImageryRelease? ParseLatestRelease(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        ImageryRelease? latest = null;
        // The root is an object keyed by release id, and each key becomes the release's first
        // field.
        foreach (JsonProperty entry in document.RootElement.EnumerateObject())
        {
            JsonElement value = entry.Value;
            string itemDate = GetString(value, "itemDate");
            string metadataUrl = GetString(value, "metadataLayerUrl");
            string layerName = GetString(value, "layerName");
            string tileUrlTemplate = GetString(value, "itemURL");
            // Entries without a metadata URL or a recognizable date are skipped.
            if (metadataUrl.Length != 0 && TryParseReleaseDate(itemDate, out DateOnly releaseDate))
            {
                // Strict comparison means that, of two entries with the same date, the one listed
                // first wins.
                if (latest is null || releaseDate > latest.ReleaseDate)
                {
                    // Layer name falls back to the raw itemDate text; the tile template may be
                    // empty.
                    latest = new ImageryRelease(entry.Name, releaseDate, layerName.Length != 0 ? layerName : itemDate, tileUrlTemplate, metadataUrl);
                }
            }
        }

        return latest;
    }

    /// <summary>
    /// Queries the release metadata for the imagery at the given point and builds its tile path.
    /// </summary>
    public async Task<string?> GetTileTemplateAsync(HttpClient httpClient, ImageryRelease release, double latitude, double longitude, CancellationToken cancellationToken)
    {
        // Without a metadata URL there is nothing to query, so no request is made.
        if (string.IsNullOrWhiteSpace(release.MetadataUrl))
        {
            return null;
        }

        try
        {
            // A trailing slash is trimmed so no double slash appears before "/query". The request
            // asks for one record, newest acquisition first, at the point given as longitude then
            // latitude in WGS84, with bounds 0.02 degrees either side.
            string url = release.MetadataUrl!.TrimEnd('/') + "/query?f=json&returnGeometry=false&orderByFields=AcquisitionDate%20DESC&resultRecordCount=1&geometry=" + FormatCoordinate(longitude) + "%2C" + FormatCoordinate(latitude) + ("&geometryType=esriGeometryPoint&spatialRel=esriSpatialRelIntersects&inSR=4326&outFields=WA_FIRST_COMBINED_PATH,WA_BASE_URL&where=WA_COVERAGE%20LIKE%20%27A-Cloudless%20(Reason%27%20AND%20minX<=" + FormatCoordinate(longitude - 0.02) + "%2C" + FormatCoordinate(latitude - 0.02) + "%2C" + FormatCoordinate(longitude + 0.02) + "%2C" + FormatCoordinate(latitude + 0.02));
            return ParseTileTemplate(await httpClient.GetStringAsync(url, cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any failure other than cancellation means no template for this point.
            return null;
        }
    }

    internal static string? ParseTileTemplate(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement features;
        // A response without a "features" array, such as an error body, yields null.
        if (!document.RootElement.TryGetProperty("features", out features) || features.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // The first feature with an attributes object and a parseable combined path decides the
        // result; earlier unusable ones are skipped.
        foreach (JsonElement feature in features.EnumerateArray())
        {
            JsonElement attributes;
            if (!feature.TryGetProperty("attributes", out attributes) || attributes.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string combinedPath;
            if (!TryFormatDate(GetString(attributes, "WA_FIRST_COMBINED_PATH"), out combinedPath))
            {
                continue;
            }

            // WA_BASE_URL is preferred, with WA_URL as the fallback.
            string baseUrl = FirstNonEmpty(GetString(attributes, "WA_BASE_URL"), GetString(attributes, "WA_URL"));
            string acquisitionDate = GetString(attributes, "AcquisitionDate");
            string suffix = baseUrl;
            if (acquisitionDate.Length > 0)
            {
                suffix = ((suffix.Length <= 0) ? ("acq" + acquisitionDate + ")/") : (baseUrl + "(acq" + acquisitionDate + ")/"));
            }

            // With neither a base URL nor an acquisition date, the path is just "/tile/" plus the
            // formatted combined path.
            return (suffix.Length <= 0) ? ("/tile/" + combinedPath) : ($"/tile/{combinedPath}/" + suffix + StringTable.Bbb());
        }

        return null;
    }

    private static bool TryFormatDate(string raw, out string display)
    {
        display = string.Empty;
        DateTime parsed;
        // The raw value must match the exact format; any other text leaves display empty and skips
        // the feature.
        if (DateTime.TryParseExact(raw, StringTable.cFN(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            display = parsed.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        return false;
    }

    private static bool TryParseReleaseDate(string text, out DateOnly releaseDate)
    {
        // The regular expression pulls the date out of longer text first; only the matched
        // substring is parsed.
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, StringTable.cFn());
        if (match.Success && DateOnly.TryParseExact(match.Value, StringTable.BSv(), CultureInfo.InvariantCulture, DateTimeStyles.None, out releaseDate))
        {
            return true;
        }

        releaseDate = default(DateOnly);
        return false;
    }

    private static string GetString(JsonElement element, string propertyName)
    {
        JsonElement property;
        // Missing properties and non-string values such as numbers or null all read as an empty
        // string.
        if (!element.TryGetProperty(propertyName, out property) || property.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return property.GetString() ?? string.Empty;
    }

    private static string FirstNonEmpty(string first, string fallback)
    {
        if (first.Length <= 0)
        {
            return fallback;
        }

        return first;
    }

    private static string FormatCoordinate(double value)
    {
        // Invariant culture keeps the decimal point as "." on devices whose locale uses a comma.
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
