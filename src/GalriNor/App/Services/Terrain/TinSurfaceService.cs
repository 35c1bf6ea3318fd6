/*
 * Turns survey points and breakline polylines found in a CAD drawing into triangulated terrain
 * surfaces, then stores them back in the drawing as surface entities tagged with XData. The
 * collection methods read each entity's XData through TryGetSurveyPoint, IsTinable and
 * GetSurveyProperty to produce point and breakline lists. BuildSurface deduplicates these,
 * triangulates, smooths and optionally contours them. UpsertTinSurface then adds or replaces the
 * drawing entity and attaches XData from BuildXData, and the BuildMesh methods chain these steps
 * in that order. Apart from constants, the only state kept between calls is the pair of
 * triangulation and contour services held per instance.
 */
using System.Globalization;
using CadImport;
using Collections;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using CadXData = GalriNor.App.CAD.Models.CadXData;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// Creates and refreshes native SeltaNo TIN mesh entities from imported survey or drawing data.
/// </summary>
public sealed class TinSurfaceService
{
    private const string DefaultTinLayerPrefix = "TIN_Mesh";
    /// <summary>
    /// Upper bound shared by the layer-name truncation in SanitizeSurfaceName and by the length
    /// check in IsValidTinName.
    /// </summary>
    private const int MaxNameLength = 255;

    // Mesh types the TIN dialog offers, and the names a new surface starts from; NameBase is the
    // prefix NextUniqueSurfaceName numbers from.
    public const string MeshTypeDelaunay = "Delaunay";
    public const string MeshTypeContour = "Contour";
    public const string MeshTypeModifiedDelaunay = "ModifiedDelaunay";
    public const string NameBase = "TIN";
    /// <summary>
    /// Has the same form that NextUniqueSurfaceName yields for index 1 with its default prefix, so
    /// it is the first name that method produces in a drawing with no such surface.
    /// </summary>
    public static string DefaultName => NameBase + StringTable.TinNameIndexSeparator() + "1";

    /// <summary>
    /// Each service instance owns its own triangulation and contour helpers, and BuildSurface is
    /// the only member that uses them.
    /// </summary>
    private readonly TriangulationService triangulationService = new();
    private readonly ContourGenerationService contourGenerationService = new();

    /// <summary>
    /// Builds a surface from survey points and optional breaklines.
    /// </summary>
    public TinSurface BuildSurface(
        IEnumerable<TinPoint> points,
        IEnumerable<TinBreakline>? breaklines,
        TinGenerationOptions options,
        ContourGenerationOptions? contourOptions = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before each costly phase and once more before returning, so a
        // cancelled call throws OperationCanceledException instead of returning a partial surface.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(StringTable.TinReadingPointGeometry());

        // The flag is true whenever the incoming sequence is non-empty, measured before
        // deduplication, and it only reaches the constrained Triangulate call.
        var hasElevation = points is ICollection<TinPoint> collectionHasElevation ? collectionHasElevation.Count > 0 : points.Any();
        var rawPoints = UsefulXyzPoints(points).ToList();
        // Breaklines with fewer than two vertices cannot form a segment and are dropped, and a
        // null breakline argument becomes an empty list, so later steps never see null.
        var validBreaklines = breaklines?.Where(breakline => breakline.Vertices.Count >= 2).ToList() ?? [];

        if (options.IncludeBreaklines)
        {
            // Breakline vertices are appended after the survey points and the whole list is
            // deduplicated again, so where a vertex shares a rounded XY position with a survey
            // point, the survey point's elevation wins.
            rawPoints.AddRange(validBreaklines.SelectMany(breakline => breakline.Vertices));
            rawPoints = UsefulXyzPoints(rawPoints).ToList();
        }

        // The check runs after deduplication, so four points that collapse to two distinct XY
        // positions still fail.
        if (rawPoints.Count < 3)
            throw new InvalidOperationException(StringTable.TinImportSelectAtLeastThreePointsBreaklines());

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(StringTable.TinTriangulatingPointGeometry());

        // With breaklines included, the constrained triangulation receives them as constraints;
        // otherwise the incremental path sees points only.
        var triangles = options.IncludeBreaklines
            ? triangulationService.Triangulate(rawPoints, validBreaklines, hasElevation, cancellationToken)
            : triangulationService.TriangulateIncremental(rawPoints, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report($"{StringTable.TinTriangulatedPrefix()}{triangles.Count}{StringTable.TinTrianglesSuffix()}");
        // Smoothing and edge marking run on both paths, and MarkBreaklineEdges is handed the valid
        // breaklines even when they were not fed to the triangulation.
        triangulationService.SmoothElevations(triangles);
        triangulationService.MarkBreaklineEdges(triangles, validBreaklines);

        // A blank surface name becomes the untitled text. A blank layer name is derived from the
        // raw surface name through SanitizeSurfaceName, which falls back to the default layer name
        // when that name is blank too.
        var surface = new TinSurface
        {
            Name = string.IsNullOrWhiteSpace(options.SurfaceName) ? StringTable.TinUntitled() : options.SurfaceName.Trim(),
            LayerName = string.IsNullOrWhiteSpace(options.LayerName) ? SanitizeSurfaceName(options.SurfaceName) : options.LayerName.Trim(),
            Vertices = rawPoints,
            Triangles = triangles,
            Breaklines = validBreaklines,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // The mesh type is kept in metadata so that BuildXData can write it into the entity's
        // XData header.
        surface.Metadata[StringTable.MeshTypeMetadataKey()] = options.MeshType;

        if (options.RebuildContours)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(StringTable.TinComputingContours());
            // Caller-supplied contour options take precedence; otherwise options are derived from
            // the finished surface, which is why this step comes after the surface object is
            // built.
            var contours = contourOptions ?? contourGenerationService.CreateOptions(surface);
            surface.ContourCache = contourGenerationService.GenerateContours(surface, contours);
        }

        cancellationToken.ThrowIfCancellationRequested();
        return surface;
    }

    /// <summary>Returns all TIN surfaces in the active drawing.</summary>
    public IReadOnlyList<GalriNor.App.CAD.Entities.ScTinSurface> GetTinSurfaces(CadDrawing engine)
    {
        // The entities are copied into a new list, so the returned view holds the surfaces present
        // at the time of the call, in drawing order.
        var surfaces = new List<GalriNor.App.CAD.Entities.ScTinSurface>();
        surfaces.AddRange(engine.Entities.OfType<GalriNor.App.CAD.Entities.ScTinSurface>());
        return new ListReadOnlyWrapper<GalriNor.App.CAD.Entities.ScTinSurface>(surfaces);
    }

    /// <summary>Returns one TIN surface by name, or the newest when the name is omitted.</summary>
    public GalriNor.App.CAD.Entities.ScTinSurface? FindTinSurface(CadDrawing engine, string? surfaceName = null)
    {
        var surfaces = GetTinSurfaces(engine);
        // LastOrDefault makes the latest entity in drawing order win, both when no name is given
        // and when several surfaces share a name ignoring case.
        return string.IsNullOrWhiteSpace(surfaceName)
            ? surfaces.LastOrDefault()
            : surfaces.LastOrDefault(surface => surface.Surface.Name.Equals(surfaceName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds a TIN surface to the drawing or updates the surface with the same name.
    /// Set <paramref name="replaceExisting"/> to false to always create a new surface.
    /// </summary>
    public GalriNor.App.CAD.Entities.ScTinSurface UpsertTinSurface(CadDrawing engine, TinSurface surface, bool replaceExisting = true)
    {
        // The layer is ensured on both the update and the insert path, before anything else
        // touches the drawing.
        EnsureDedicatedLayer(engine, surface.LayerName);

        // Matching ignores case and takes the first match in drawing order. With replaceExisting
        // false the lookup is skipped and a new entity is always added, even when the name is
        // already taken.
        var existing = replaceExisting
            ? GetTinSurfaces(engine).FirstOrDefault(current => current.Surface.Name.Equals(surface.Name, StringComparison.OrdinalIgnoreCase))
            : null;

        if (existing is not null)
        {
            // An update swaps the surface, rewrites the XData in place and marks the drawing
            // dirty, while a new entity goes through AddEntityWithUndo instead.
            existing.ReplaceSurface(surface);
            existing.SetXData(BuildXData(surface));
            engine.MarkDirty();
            return existing;
        }

        var proxy = new GalriNor.App.CAD.Entities.ScTinSurface(surface, surface.LayerName, StringTable.EntityLayerTinMeshes(), StringTable.LayerEntityColorKey(), -1f);
        proxy.SetXData(BuildXData(surface));
        engine.AddEntityWithUndo(proxy);
        return proxy;
    }

    /// <summary>Collects valid survey points from imported drawing entities.</summary>
    public List<TinPoint> CollectTinPoints(CadDrawing engine)
    {
        var points = new List<TinPoint>();
        // A survey point flagged not tinable, like any other entity, falls through to the polyline
        // check, so a tinable polyline contributes all its vertices. No deduplication happens
        // here, because BuildSurface does it.
        foreach (var entity in engine.Entities)
        {
            if (TryGetSurveyPoint(entity, out var surveyPoint) && surveyPoint is not null && surveyPoint.Tinable)
                points.Add(surveyPoint.ToTinPoint());
            else if (entity is ScPolyline polyline && IsTinable(entity))
                points.AddRange(PolylineVertices(polyline));
        }
        return points;
    }

    /// <summary>Collects import breaklines from imported drawing polylines.</summary>
    public List<TinBreakline> CollectBreaklines(CadDrawing engine)
    {
        var breaklines = new List<TinBreakline>();
        foreach (var polyline in engine.Entities.OfType<ScPolyline>())
        {
            // IsTinable treats a polyline with no tinable markers as tinable, so only an explicit
            // tinable property with a non-true value excludes it.
            if (!IsTinable(polyline))
                continue;

            breaklines.Add(new TinBreakline
            {
                Name = GetSurveyProperty(polyline, StringTable.SurveyTinValue()) ?? StringTable.TinUntitledBreakline(),
                LayerName = polyline.LayerName,
                IsClosed = polyline.IsClosed,
                Vertices = PolylineVertices(polyline).ToList()
            });
        }

        return breaklines;
    }

    /// <summary>Returns non-empty imported point groups in the drawing.</summary>
    public IReadOnlyList<string> GetPointGroupNames(CadDrawing engine)
    {
        // The case-insensitive set keeps the first spelling seen, so 'North' and 'NORTH' produce
        // one entry.
        var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (ScEntity entity in engine.Entities)
        {
            string? group = GetSurveyProperty(entity, StringTable.SurveyGroupValue());
            if (!string.IsNullOrWhiteSpace(group))
                groups.Add(group.Trim());
        }

        List<string> result = new();
        // Sorting ignores case, so the list order does not depend on the order of entities in the
        // drawing.
        result.AddRange(groups.OrderBy(static group => group, StringComparer.OrdinalIgnoreCase));
        return new ListReadOnlyWrapper<string>(result);
    }

    /// <summary>Collects imported survey points that belong to one point group.</summary>
    public List<TinPoint> CollectTinPointsInGroup(CadDrawing engine, string pointGroup)
    {
        var points = new List<TinPoint>();

        foreach (ScEntity entity in engine.Entities)
        {
            // Only entities that parse as survey points count. The group is then read through
            // GetSurveyProperty, not from the parsed PointGroup, and a blank pointGroup matches
            // nothing, so the result is then empty.
            if (!TryGetSurveyPoint(entity, out SurveyPoint? point) || point is null)
                continue;

            if (!MatchesPointGroup(entity, pointGroup) || !point.Tinable)
                continue;

            points.Add(point.ToTinPoint());
        }

        // Deduplicated here as well as in BuildSurface, so the point count reported by
        // BuildMeshForPointGroup counts distinct XY positions.
        return UsefulXyzPoints(points).ToList();
    }

    /// <summary>Collects imported breaklines, optionally filtered by survey point group.</summary>
    public List<TinBreakline> CollectBreaklinesInGroup(CadDrawing engine, string? pointGroup = null, bool filterByGroup = false)
    {
        var breaklines = new List<TinBreakline>();

        foreach (ScPolyline polyline in engine.Entities.OfType<ScPolyline>())
        {
            if (!IsTinable(polyline))
                continue;

            // With filtering on, a null or blank group matches nothing and the list comes back
            // empty.
            if (filterByGroup && !MatchesPointGroup(polyline, pointGroup))
                continue;

            breaklines.Add(ToTinBreakline(polyline, StringTable.TinUntitledBreakline()));
        }

        return breaklines;
    }

    /// <summary>Builds a TIN from selected imported point group and breakline group inputs.</summary>
    public TinMeshGenerationResult BuildMeshForPointGroup(CadDrawing engine, string pointGroup, TinGenerationOptions options)
    {
        var points = CollectTinPointsInGroup(engine, pointGroup);
        // Breaklines are collected unfiltered, so every tinable polyline in the drawing joins the
        // chosen point group.
        var breaklines = CollectBreaklinesInGroup(engine, null, false);
        var surface = BuildSurface(points, breaklines, options);
        // Passing false adds a new entity even if a surface with this name exists. The trailing
        // zero in the result means no skipped entities, because group collection does not count
        // any.
        UpsertTinSurface(engine, surface, replaceExisting: false);

        return new TinMeshGenerationResult(surface, points.Count, breaklines.Count, 0);
    }

    /// <summary>Collects proposed inputs from selected drawing entities without mutating the drawing.</summary>
    public TinMeshInputs CollectInputs(IEnumerable<ScEntity> entities)
    {
        var points = new List<TinPoint>();
        var breaklines = new List<TinBreakline>();
        var skippedEntityCount = 0;

        // Distinct drops repeated references under the entities' equality, so selecting an entity
        // twice neither duplicates its points nor counts it twice as skipped.
        foreach (var entity in entities.Distinct())
        {
            // Each entity lands in exactly one bucket: a tinable survey point, a tinable polyline
            // turned into a breakline, or the skipped count. The skipped count therefore also
            // includes survey points flagged not tinable, unless they are tinable polylines.
            if (TryGetSurveyPoint(entity, out SurveyPoint? surveyPoint) && surveyPoint is not null && surveyPoint.Tinable)
                points.Add(surveyPoint.ToTinPoint());
            else if (entity is ScPolyline polyline && IsTinable(polyline))
                breaklines.Add(ToTinBreakline(polyline, StringTable.TinGroupedBreakline()));
            else
                skippedEntityCount++;
        }

        // Only points are deduplicated here; breakline vertices are deduplicated later, when
        // BuildSurface includes breaklines.
        return new TinMeshInputs(UsefulXyzPoints(points).ToList(), breaklines, skippedEntityCount);
    }

    /// <summary>Builds a TIN from selected drawing entities and adds it to the drawing.</summary>
    public TinMeshGenerationResult BuildMeshFromEntities(CadDrawing engine, IEnumerable<ScEntity> entities, TinGenerationOptions options)
    {
        var inputs = CollectInputs(entities);
        var surface = BuildSurface(inputs.Points, inputs.Breaklines, options);
        UpsertTinSurface(engine, surface, replaceExisting: false);

        // Counts come from the collected inputs, before BuildSurface merges and deduplicates
        // breakline vertices.
        return new TinMeshGenerationResult(surface, inputs.Points.Count, inputs.Breaklines.Count, inputs.SkippedEntityCount);
    }

    /// <summary>Returns a unique drawing TIN name built from a prefix and a running number.</summary>
    public string NextUniqueSurfaceName(CadDrawing engine, string prefix = "TIN")
    {
        // Names are collected with the set's default comparison, which is case-sensitive, unlike
        // the lookups in FindTinSurface and HasTinSurface.
        var existingNames = new HashSet<string>();
        foreach (var name in GetTinSurfaces(engine).Select(static surface => surface.Surface.Name))
            existingNames.Add(name);

        var resolvedPrefix = string.IsNullOrWhiteSpace(prefix) ? StringTable.TinDefaultNamePrefix() : prefix.Trim();
        var index = 1;
        string candidate;
        // Counting starts at 1 and stops at the first free number. If the separator were '-' and
        // 'TIN-1' and 'TIN-2' existed, the result would be 'TIN-3'; gaps are reused, so 'TIN-2'
        // alone yields 'TIN-1'.
        do
        {
            candidate = $"{resolvedPrefix}{StringTable.TinNameIndexSeparator()}{index}";
            index++;
        }
        while (existingNames.Contains(candidate));

        return candidate;
    }

    /// <summary>Checks whether a TIN name already exists in the drawing.</summary>
    public bool HasTinSurface(CadDrawing engine, string tinName)
    {
        if (string.IsNullOrWhiteSpace(tinName))
            return false;

        // The query is trimmed before the case-insensitive comparison, but stored names are
        // compared as they are.
        return GetTinSurfaces(engine).Any(surface => surface.Surface.Name.Equals(tinName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Creates a drawing-safe layer name for a TIN mesh.</summary>
    public static string SanitizeSurfaceName(string? tinName)
    {
        if (string.IsNullOrWhiteSpace(tinName))
            return StringTable.TinDefaultLayerName();

        // Every character other than a letter, digit, underscore or hyphen becomes an underscore,
        // and outer underscores are stripped. For example, '  North Pad #2 ' becomes
        // 'North_Pad__2', while '###' becomes empty and falls back to the default name prefix.
        var safeName = new string(tinName.Trim().Select(static character =>
                char.IsLetterOrDigit(character) || character is '_' or '-' ? character : '_')
            .ToArray()).Trim('_');

        if (string.IsNullOrEmpty(safeName))
            safeName = StringTable.TinDefaultNamePrefix();

        var layerName = $"{StringTable.TinMeshLayerPrefix()}{safeName}";
        // Truncation applies to the whole prefixed name, so the limit includes the layer prefix.
        return layerName.Length <= MaxNameLength ? layerName : layerName[..MaxNameLength];
    }

    /// <summary>Checks whether a surface name can be used as a drawing-safe identifier.</summary>
    public static bool IsValidTinName(string tinName)
    {
        // Whitespace-only names and names longer than MaxNameLength are rejected before the
        // character check. For example, 'Pad:1' fails on the colon while 'Pad-1' passes.
        if (string.IsNullOrWhiteSpace(tinName) || tinName.Length > MaxNameLength)
            return false;

        char[] invalidCharacters = ['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', '`'];
        return tinName.IndexOfAny(invalidCharacters) < 0;
    }

    /// <summary>Converts a surface to compact XDATA.</summary>
    public static CadXData BuildXData(TinSurface surface)
    {
        // The header items come first in a fixed order: the bare name, then the surface, layer,
        // mesh type, generator and update-time entries. The mesh type falls back to the default
        // when the metadata has none.
        List<CadXDataItem> items =
        [
            CadXDataItem.FromString(surface.Name),
            CadXDataItem.FromString(StringTable.TinSurfaceAppHeader() + surface.Name),
            CadXDataItem.FromString(StringTable.TinLayerAppHeader() + surface.LayerName),
            CadXDataItem.FromString(StringTable.TinMeshTypeAppHeader() + surface.Metadata.GetValueOrDefault(StringTable.MeshTypeMetadataKey(), StringTable.TinDefaultMeshType())),
            CadXDataItem.FromString(StringTable.TinGeneratorAppItem()),
            CadXDataItem.FromString(StringTable.TinUpdatedAppHeader() + surface.UpdatedAt.ToString())
        ];

        // Metadata follows, sorted by key ignoring case so the output order is stable. Entries
        // with a blank key or value are left out, and spaces in keys become underscores, so 'Cut
        // Depth' is written as 'Cut_Depth' followed by the separator and the trimmed value. The
        // mesh type key written in the header appears here again.
        foreach (var (key, value) in surface.Metadata.OrderBy(static entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                continue;

            var safeKey = key.Trim().Replace(' ', '_');
            items.Add(CadXDataItem.FromString(safeKey + StringTable.SinglePropertySeparatorWithSpace() + value.Trim()));
        }

        return new CadXData
        {
            ApplicationName = StringTable.TinXDataAppName(),
            Items = items
        };
    }

    /// <summary>Reads the compact point XDATA used by imported field points.</summary>
    public static bool TryGetSurveyPoint(ScEntity entity, out SurveyPoint? point)
    {
        point = null;
        var applicationName = entity.XData.ApplicationName;
        // Only entities tagged with one of the four listed point application names are parsed; any
        // other entity returns false, with point left null.
        if (applicationName != StringTable.SurveyCoordinatePointAppName()
            && applicationName != StringTable.SurveyPointAppName()
            && applicationName != StringTable.SurveyPointAppHeadersAppName()
            && applicationName != CreatePointsService.XDataApplicationName)
            return false;

        double? easting = null;
        double? northing = null;
        double? elevation = null;
        string pointNumber = string.Empty;
        var description = string.Empty;
        // By default the group is the default point group, the point is tinable unless marked
        // otherwise, and the sequence stays null.
        var group = StringTable.DefaultPointGroupName();
        var tinable = true;
        int? sequence = null;

        foreach (CadXDataItem item in entity.XData.Items)
        {
            // The first numeric item is taken as the elevation only while none is set. A later Z
            // or ELEVATION text key overwrites it, but a numeric item after such a key is ignored,
            // so item order decides which value wins.
            if (item.DoubleValue is { } numeric && elevation is null)
            {
                elevation = numeric;
                continue;
            }

            string? text = item.StringValue;
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // Keys are split at the first colon or equals sign (the point writers' Key=value), so a
            // value that contains one is kept whole.
            var separatorIndex = text.IndexOfAny([':', '=']);
            if (separatorIndex < 0)
                continue;

            var key = text[..separatorIndex].Trim();
            var value = text[(separatorIndex + 1)..].Trim();

            // Keys are compared after upper-casing, and each accepts either the localized header
            // or a fixed English alternative. A failed ParseDouble leaves that coordinate null.
            // Tinable turns false only for the false text or 'False' in any case, and a sequence
            // that does not parse as an invariant integer is ignored.
            var upperKey = key.ToUpperInvariant();
            if (upperKey == StringTable.TinPointNumberHeader() || upperKey == "POINT#")
                pointNumber = value;
            else if (upperKey == StringTable.TinDescriptionHeader() || upperKey == "DESCRIPTION")
                description = value;
            else if (upperKey == StringTable.TinPointGroupHeader() || upperKey == "GROUP")
                group = string.IsNullOrWhiteSpace(value) ? StringTable.DefaultPointGroupName() : value;
            else if (upperKey == StringTable.TinEastingHeader() || upperKey == "EASTING")
                easting = ParseDouble(value);
            else if (upperKey == StringTable.TinNorthingHeader() || upperKey == "NORTHING")
                northing = ParseDouble(value);
            else if (upperKey == StringTable.TinZHeader() || upperKey == "ELEVATION")
                elevation = ParseDouble(value);
            else if (upperKey == StringTable.TinTinableHeader() || upperKey == "TINABLE")
                tinable = !value.Equals(StringTable.FalseValue(), StringComparison.OrdinalIgnoreCase) && !value.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase);
            else if (upperKey == StringTable.TinSequenceHeader() && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedSequence))
                sequence = parsedSequence;
        }

        // Missing coordinates are filled from geometry, and values already read from XData are
        // kept. Circles and block references give only XY, so they still need an elevation in
        // XData, while point entities can also supply the elevation.
        if (easting is null || northing is null || elevation is null)
        {
            if (entity is ScCircle circle)
            {
                easting ??= circle.Center.PreciseX;
                northing ??= circle.Center.PreciseY;
            }
            else if (entity is ScBlockReference block)
            {
                easting ??= block.InsertionPoint.PreciseX;
                northing ??= block.InsertionPoint.PreciseY;
            }
            else if (entity is ScPointEntity pointEntity)
            {
                easting ??= pointEntity.Position.PreciseX;
                northing ??= pointEntity.Position.PreciseY;
                elevation ??= pointEntity.Elevation;
            }
        }

        // Any coordinate still missing rejects the entity and leaves point null.
        if (easting is null || northing is null || elevation is null)
            return false;

        point = new SurveyPoint
        {
            PointNumber = pointNumber,
            Easting = easting.Value,
            Northing = northing.Value,
            Elevation = elevation.Value,
            Description = description,
            PointGroup = group,
            Tinable = tinable,
            LayerName = entity.LayerName,
            Sequence = sequence
        };
        return true;
    }

    /// <summary>Drops points whose rounded XY position was already seen.</summary>
    private static IEnumerable<TinPoint> UsefulXyzPoints(IEnumerable<TinPoint> points)
    {
        // Positions are rounded to six decimals before comparison. For example, (1.0000001, 2, 5)
        // and (1.0000004, 2, 7) both key as 1,2, so only the first, with elevation 5, is kept.
        // Elevation never enters the key, and because the iterator is lazy, the set starts fresh
        // on each enumeration.
        HashSet<string> seen = new();
        foreach (var point in points)
        {
            var key = $"{Math.Round(point.X, 6)}{StringTable.PointKeySeparator()}{Math.Round(point.Y, 6)}";
            if (!seen.Add(key))
                continue;

            yield return point;
        }
    }

    /// <summary>Checks whether an entity is flagged for terrain use.</summary>
    private static bool IsTinable(ScEntity entity)
    {
        // Items are scanned in order and the first decisive one wins. A tinable property whose
        // value is true or yes returns true, any other value returns false, and the bare marker
        // returns true.
        foreach (CadXDataItem item in entity.XData.Items)
        {
            var text = item.StringValue;
            if (string.IsNullOrWhiteSpace(text))
                continue;

            if (text.StartsWith(StringTable.TinablePropertyPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                var value = text[StringTable.TinablePropertyPrefix().Length..].Trim();
                return value.Equals(StringTable.TrueValue(), StringComparison.OrdinalIgnoreCase)
                    || value.Equals(StringTable.YesValue(), StringComparison.OrdinalIgnoreCase);
            }

            if (text.Equals(StringTable.TinableMarkerValue(), StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // An entity with no tinable property and no marker counts as tinable.
        return true;
    }

    /// <summary>Checks whether an entity belongs to a named imported survey point group.</summary>
    private static bool MatchesPointGroup(ScEntity entity, string? pointGroup)
    {
        // A blank group never matches, which is why filtered collection returns nothing for it.
        if (string.IsNullOrWhiteSpace(pointGroup))
            return false;

        return GetSurveyProperty(entity, StringTable.SurveyGroupValue())?.Trim().Equals(pointGroup.Trim(), StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>Converts an imported breakline polyline to a TIN breakline.</summary>
    private static TinBreakline ToTinBreakline(ScPolyline polyline, string fallbackName)
    {
        return new TinBreakline
        {
            Name = GetSurveyProperty(polyline, StringTable.SurveyTinValue()) ?? fallbackName,
            LayerName = polyline.LayerName,
            IsClosed = polyline.IsClosed,
            Vertices = PolylineVertices(polyline).ToList()
        };
    }

    /// <summary>Reads a custom import property from an entity.</summary>
    private static string? GetSurveyProperty(ScEntity entity, string key)
    {
        // Returns the rest of the first string item that starts with key plus separator, compared
        // ignoring case. The remainder is not trimmed, and the result is null when no item
        // matches.
        var prefix = key + StringTable.SinglePropertySeparatorWithSpace();
        return entity.XData.Items
            .Select(static item => item.StringValue)
            .FirstOrDefault(value => value?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)
            ?[prefix.Length..];
    }

    /// <summary>Reads the elevation property of an entity, or else its first numeric XData value.</summary>
    private static double ReadNumericProperty(ScEntity entity)
    {
        // A property that fails invariant parsing falls through to the first numeric XData item;
        // with neither present, the result is 0.
        var elevation = ParseDouble(GetSurveyProperty(entity, StringTable.SurveyElevationValue()));
        if (elevation.HasValue)
            return elevation.GetValueOrDefault();

        return entity.XData.Items
            .Select(static item => item.DoubleValue)
            .FirstOrDefault(static value => value.HasValue)
            .GetValueOrDefault();
    }

    /// <summary>Parses an elevation or generic XData double value.</summary>
    private static double? ParseDouble(string? value)
    {
        // Invariant culture means '12.5' parses but '12,5' does not; null or unparsable input
        // yields null.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>Checks whether a polyline carries a breakline marker or non-zero vertex elevations.</summary>
    private static bool IsTinableBreakline(ScPolyline polyline)
    {
        // Without the tinable application marker, a polyline still counts when any vertex has an
        // absolute Z above 1e-9. A fully flat polyline at zero therefore takes the fallback
        // elevation instead.
        if (!polyline.XData.Items.Any(static item => item.StringValue?.Equals(StringTable.TinableAppValue(), StringComparison.OrdinalIgnoreCase) == true))
            return polyline.Vertices.Any(static vertex => Math.Abs(vertex.PreciseZ) > 1e-9);

        return true;
    }

    /// <summary>Ensures the TIN layer exists in the drawing.</summary>
    private static void EnsureDedicatedLayer(CadDrawing engine, string layerName)
    {
        // Runs at the start of an upsert, so the surface's layer exists before the entity is
        // placed on it.
        LayerStandards.GetOrCreateLayer(engine, layerName);
    }

    /// <summary>Converts polyline local vertices to drawing coordinates.</summary>
    private static IEnumerable<TinPoint> PolylineVertices(ScPolyline polyline)
    {
        // Both values are computed once, when enumeration starts and before the first vertex,
        // because this is a lazy iterator.
        var includeElevation = IsTinableBreakline(polyline);
        var fallbackElevation = ReadNumericProperty(polyline);

        foreach (var vertex in polyline.Vertices)
        {
            // Vertex Z is used when the polyline carries the marker or non-zero elevations;
            // otherwise every vertex gets the same fallback. For example, a flat polyline with an
            // elevation property of 120 yields all vertices at Z 120.
            var elevation = includeElevation ? vertex.PreciseZ : fallbackElevation;
            yield return new TinPoint(vertex.PreciseX, vertex.PreciseY, elevation);
        }
    }
}
