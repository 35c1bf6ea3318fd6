#nullable enable

using System;
using System.Text;
using System.Linq;

namespace TiePoints;

/// <summary>
/// CacheSlug also names the cache subfolder, so each slug gets its own tile store.
/// </summary>
public sealed record ThrottlePolicy(
    string CacheSlug,
    int MaxConcurrentRequests,
    TimeSpan MinRequestInterval,
    bool AbortWhenBlocked)
{
    public const int DefaultConcurrency = 8;

    /// <summary>
    /// Default for other providers: up to 8 parallel requests, no spacing, and 403 or 418 stay
    /// ordinary HTTP errors.
    /// </summary>
    public static ThrottlePolicy ForSlug(string cacheSlug) =>
        new(cacheSlug, MaxConcurrentRequests: DefaultConcurrency, MinRequestInterval: TimeSpan.Zero, AbortWhenBlocked: false);

    /// <summary>
    /// Policy for OpenStreetMap tile requests: polite User-Agent comes from <see cref="AppInfo.UserAgent" />;
    /// few concurrent connections and spacing between outgoing requests.
    /// </summary>
    public static ThrottlePolicy OpenStreetMap { get; } = new(
        CacheSlug: Localization.StringTable.CfS(),
        MaxConcurrentRequests: 2,
        MinRequestInterval: TimeSpan.FromMilliseconds(250),
        AbortWhenBlocked: true);

    /// <summary>
    /// Returns <see cref="OpenStreetMap" /> for OpenStreetMap tiles, otherwise the default policy for the given cache slug.
    /// </summary>
    public static ThrottlePolicy ForProvider(ImageryProviderKind kind, string cacheSlug) =>
        kind == ImageryProviderKind.ReadWrite
            ? OpenStreetMap
            : ForSlug(cacheSlug);

    /// <summary>
    /// PrintMembers returns true only when it wrote members, which then need a space before the
    /// closing brace.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(Localization.StringTable.ceS());
        builder.Append(Localization.StringTable.BYi());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }
}
