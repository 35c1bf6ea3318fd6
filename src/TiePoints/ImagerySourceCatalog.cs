/*
 * Holds a fixed list of five imagery sources and looks them up by provider kind or by display
 * name. Both lookups return the first match. If nothing matches, they fall back to the first entry
 * instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Collections;
using Localization;

namespace TiePoints;

public static class ImagerySourceCatalog
{
    public static IReadOnlyList<ImagerySource> All => sources;

    /// <summary>
    /// Order matters, because index 0, the Readonly source with max zoom 18, is the fallback for
    /// both lookups. Only the Default entry needs a Sentinel Hub key and has an empty template.
    /// </summary>
    private static readonly IReadOnlyList<ImagerySource> sources = new ArrayReadOnlyList<ImagerySource>(new ImagerySource[]
    {
        new ImagerySource(ImageryProviderKind.Readonly, StringTable.cex(), StringTable.ceY(), StringTable.cey(), 18),
        new ImagerySource(ImageryProviderKind.ReadWrite, StringTable.ceZ(), StringTable.cez(), StringTable.cFA(), 19, IncludeAsKmlBasemap: true),
        new ImagerySource(ImageryProviderKind.Shared, StringTable.cFa(), StringTable.cFB(), StringTable.cey(), 19, IncludeAsKmlBasemap: true),
        new ImagerySource(ImageryProviderKind.Exclusive, StringTable.cFb(), StringTable.cFC(), StringTable.cey(), 19, IncludeAsKmlBasemap: true),
        new ImagerySource(ImageryProviderKind.Default, StringTable.cFc(), string.Empty, StringTable.cFD(), 14, RequiresSentinelHubKey: true)
    });

    public static ImagerySource FindBySource(ImageryProviderKind mode)
    {
        return All.FirstOrDefault((ImagerySource source) => source.Source == mode) ?? All[0];
    }

    public static ImagerySource FindByDisplayName(string displayName)
    {
        // The comparison is ordinal, so a name differing only in case falls back to All[0].
        return All.FirstOrDefault((ImagerySource source) => string.Equals(source.DisplayName, displayName, StringComparison.Ordinal)) ?? All[0];
    }
}
