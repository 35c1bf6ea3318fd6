/*
 * Places corner monument markers on a CAD drawing and records the run in sidecar data.
 * CreateCornerMonuments gathers polylines on six boundary corner layers and reads symbol sizing
 * from the sidecar. At every vertex it adds one or two 20-point circle polylines and, optionally,
 * a wipeout per circle. It then adds text labels at vertices of the StringTable.jF() boundaries
 * and at the remaining StringTable.jq()/StringTable.jG() corner points. Every generated entity
 * carries extended data naming its source polyline handle and vertex index. The combined entity
 * list is deduplicated twice, swapped into the document through undo-recorded calls and reordered,
 * and a summary is stored in the sidecar.
 */
using System.Globalization;
using CadImport;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;

namespace App.Validation;

/// <summary>
/// Holds no instance state; the public entry point only delegates to static helpers, so one
/// instance can serve repeated calls.
/// </summary>
public sealed class CornerMonumentBuilder
{
    /// <summary>
    /// The order of this array sets the processing order. The sort in CreateCornerMonuments and the
    /// outer loop over layers both walk boundaries layer by layer in this sequence.
    /// </summary>
    private static readonly string[] MainBoundaryCornerLayers =
        [
            StringTable.jq(),
            StringTable.jG(),
            StringTable.jF(),
            StringTable.jH(),
            StringTable.jI(),
            StringTable.jJ()
        ];

    /// <summary>
    /// A case-insensitive lookup over the same names. It filters source polylines and also exempts
    /// entities on these layers from the second duplicate pass.
    /// </summary>
    private static readonly HashSet<string> MainBoundaryCornerLayerSet = new(MainBoundaryCornerLayers, StringComparer.OrdinalIgnoreCase);

    public CreateCornerMonResult CreateCornerMonuments(
        CadDrawing document,
        CadNodSidecarData sidecar,
        CreateCornerMonOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sidecar);
        ArgumentNullException.ThrowIfNull(options);

        // OrderBy is stable, so polylines on the same layer keep their document order after being
        // ranked by their layer's position in MainBoundaryCornerLayers.
        List<ScPolyline> boundaries = document.Entities
            .OfType<ScPolyline>()
            .Where(item => MainBoundaryCornerLayerSet.Contains(item.LayerName))
            .OrderBy(item => Array.IndexOf(MainBoundaryCornerLayers, MainBoundaryCornerLayers.First(layer => layer.Equals(item.LayerName, StringComparison.OrdinalIgnoreCase))))
            .ToList();

        // With no source polylines, a zeroed result is still written to the sidecar, but the
        // drawing is left untouched: no undo checkpoint, no layers and no entity changes.
        if (boundaries.Count == 0)
        {
            Write(sidecar, options, new CreateCornerMonResult(0, 0, 0, 0, 0, 0));
            return new CreateCornerMonResult(0, 0, 0, 0, 0, 0);
        }

        // Each setting falls back to its default when the sidecar key is missing or unparsable;
        // see ReadDouble for the two parse attempts.
        double symbolSize = ReadDouble(sidecar, StringTable.cp(), 1000d);
        double radius = ReadDouble(sidecar, StringTable.bSD(), 2d);
        double padding = ReadDouble(sidecar, StringTable.bTj(), 2d);
        double textHeight = ReadDouble(sidecar, StringTable.bTK(), 1.8d);
        // With the defaults, wipeoutPadding = 1000 × 2 / 1000 = 2 and markerCircleDiameter = 1000
        // × 2 / 1000 / 2 = 1.
        double wipeoutPadding = symbolSize * padding / 1000d;
        double markerCircleDiameter = symbolSize * radius / 1000d / 2d;

        // The floors keep zero or negative sidecar values from producing degenerate circles or
        // invisible text.
        markerCircleDiameter = Math.Max(markerCircleDiameter, 0.001);
        wipeoutPadding = Math.Max(wipeoutPadding, 0.001);
        textHeight = Math.Max(textHeight, 0.01);

        // The checkpoint is recorded before any layer, style or entity change, so a single undo
        // covers the whole run.
        document.RecordUndoCheckpoint();
        EnsureTextResources(document);

        // Starts from a copy of every existing entity, so the list later replaces the document's
        // content wholesale rather than being appended to it.
        List<ScEntity> outputEntities = document.Entities.ToList();

        foreach (string boundaryCornerLayer in MainBoundaryCornerLayers)
        {
            foreach (ScPolyline boundary in boundaries.Where(item => item.LayerName.Equals(boundaryCornerLayer, StringComparison.OrdinalIgnoreCase)))
            {
                for (var i = 0; i < boundary.Vertices.Count; i++)
                {
                    // One marker list is built per vertex, and each circle in it gets its own
                    // wipeout built from the same vertices.
                    foreach (ScPolyline marker in BuildMarkerPolylines(boundary.Vertices[i], markerCircleDiameter, boundaryCornerLayer, textHeight, options, boundary, i))
                    {
                        outputEntities.Add(marker);
                        if (!options.SkipWipeout)
                        {
                            outputEntities.Add(BuildWipeout(marker, boundary, i));
                        }
                    }
                }
            }
        }

        var resolvedOptions = ResolveLabels(sidecar, options);
        // Labels are created only after the options have been resolved, so blank label texts have
        // already been filled from the sidecar.
        List<ScDText> labels = AddLabels(document, boundaries, wipeoutPadding, resolvedOptions);
        outputEntities.AddRange(labels);

        // The text pass runs first. The second pass then compares the remaining non-boundary
        // entities, including pre-existing ones, by type and bounding box.
        int removedFirstPass = RemoveDuplicateEntities(outputEntities);
        int removedSecondPass = EnforceLayerDuplicateRemoval(outputEntities);

        // Both calls replace the document's whole entity list. The first installs outputEntities;
        // the second moves entities on the marker circle layers to the end.
        AssignEntityIndices(document, outputEntities);
        AssignObjectHandles(document);
        document.MarkDirty();

        // The counts cover the whole output list, so entities that were already on these layers
        // before the run are included.
        var result = new CreateCornerMonResult(
            outputEntities.OfType<ScPolyline>().Count(item => item.LayerName.Equals(StringTable.bhL(), StringComparison.OrdinalIgnoreCase)),
            outputEntities.OfType<ScPolyline>().Count(item => item.LayerName.Equals(StringTable.bhl(), StringComparison.OrdinalIgnoreCase)),
            outputEntities.OfType<ScWipeout>().Count(item => item.LayerName.Equals(StringTable.aIR(), StringComparison.OrdinalIgnoreCase)),
            outputEntities.OfType<ScText>().Count(item => item.LayerName.Equals(StringTable.bTk(), StringComparison.OrdinalIgnoreCase)),
            removedFirstPass,
            removedSecondPass);
        // Unlike the empty case, the stored options are the resolved ones, so sidecar-derived
        // label texts are recorded.
        Write(sidecar, resolvedOptions, result);
        return result;
    }

    private static void EnsureTextResources(CadDrawing document)
    {
        // Creates the standard layers if absent, then adds the label layer that AddLabels and the
        // result count use.
        LayerStandards.GetOrCreateLayer(document, LayerStandards.EasementLayer.Name);
        LayerStandards.GetOrCreateLayer(document, LayerStandards.TieLineSpecLayer.Name);
        LayerStandards.GetOrCreateLayer(document, LayerStandards.ParcelBdryLayer.Name);

        document.Layers.A(new CadLayer(StringTable.bTk(), StringTable.bHV(), StringTable.bHv(), -1));

        // The style settings are applied only on the branch where A returns null; when that check
        // finds a style, it is left as is.
        if (document.TextStyles.A(StringTable.bTL()) == null)
        {
            CadTextStyle textStyle = document.TextStyles.B(StringTable.bTL());
            textStyle.FontName = StringTable.bif();
            textStyle.WidthFactor = 1;
            textStyle.Height = 0;
        }
    }

    private static IReadOnlyList<ScPolyline> BuildMarkerPolylines(
        ScPoint center,
        double markerCircleDiameter,
        string boundaryCornerLayer,
        double doubleCircleFactor,
        CreateCornerMonOptions options,
        ScPolyline parent,
        int parentIndex)
    {
        // With ReduceMotherLotMonumentDiameter50 set and the default value of 1, the first circle
        // uses 0.5.
        double primaryRadius = options.ReduceMotherLotMonumentDiameter50
            ? markerCircleDiameter * 0.5
            : markerCircleDiameter;

        var primaryCircle = new List<ScPolyline>
        {
            BuildCirclePolyline(center, primaryRadius, StringTable.bhL(), StringTable.bSe(), parent, parentIndex)
        };

        string label = boundaryCornerLayer;
        // A second circle is added only for vertices of the StringTable.jG() or StringTable.jq()
        // layers, and only when AddBoundaryDoubleCircle is on. Its size is the primary value times
        // doubleCircleFactor. The caller passes textHeight here, so the defaults give 1 × 1.8 =
        // 1.8.
        if (label.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase) || label.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            if (options.AddBoundaryDoubleCircle)
            {
                primaryCircle.Add(BuildCirclePolyline(center, primaryRadius * doubleCircleFactor, StringTable.bhl(), StringTable.bTl(), parent, parentIndex));
            }
        }

        return primaryCircle;
    }

    private static ScPolyline BuildCirclePolyline(
        ScPoint center,
        double diameter,
        string layerName,
        string kind,
        ScPolyline parent,
        int parentIndex)
    {
        // Twenty evenly spaced vertices are placed 18 degrees apart. With center (10, 5) and value
        // 1, vertex 0 sits at (11, 5) and vertex 5 sits at (10, 6).
        const int segmentCount = 20;
        // The incoming value is used directly as the distance from the center to each vertex.
        var radius = diameter;
        var vertices = new List<ScPoint>(segmentCount);
        for (var i = 0; i < segmentCount; i++)
        {
            var angle = 2 * Math.PI * i / segmentCount;
            vertices.Add(new ScPoint(
                center.PreciseX + radius * Math.Cos(angle),
                center.PreciseY + radius * Math.Sin(angle),
                0));
        }

        var polyline = new ScPolyline(vertices, layerName, StringTable.bHx(), StringTable.bHv(), -1, true, 0, null, null);
        // The extended data links the circle to its source polyline's handle and to vertex indexes
        // i and i + 1. For vertex 3, that gives start 3 and end 4.
        polyline.SetXData(BuildXData(StringTable.aXS(), kind, parent.LayerName, center, parent.EnsureHandle(), parentIndex, parentIndex + 1));
        return polyline;
    }

    private static ScWipeout BuildWipeout(ScPolyline source, ScPolyline parent, int parentIndex)
    {
        // The wipeout reuses the circle's vertex list. Its stored point is the vertex average,
        // which for a BuildCirclePolyline circle lands at the center up to rounding.
        var wipeout = new ScWipeout(source.Vertices, StringTable.aIR(), StringTable.bHx(), StringTable.bHv(), -1);
        wipeout.SetXData(BuildXData(
            StringTable.aXS(),
            StringTable.bTM(),
            parent.LayerName,
            ComputeCentroid(source.Vertices),
            parent.EnsureHandle(),
            parentIndex,
            parentIndex + 1));
        return wipeout;
    }

    private static List<ScDText> AddLabels(
        CadDrawing document,
        IReadOnlyList<ScPolyline> boundaries,
        double textHeight,
        CreateCornerMonOptions options)
    {
        // Corner points from the two layers are merged within a 0.1 tolerance, so a vertex shared
        // by both layers yields one location.
        List<ScPoint> boundaryCornerLocations = DistinctPoints(boundaries
            .Where(item => item.LayerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase)
                || item.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
            .SelectMany(item => item.Vertices));

        // Tries two named styles and falls back to the drawing's current style, so textStyle is
        // whatever the last fallback yields when neither name is found.
        CadTextStyle textStyle = document.TextStyles.A(StringTable.bTL())
            ?? document.TextStyles.A(StringTable.bTm())
            ?? document.TextStyles.CurrentStyle;

        var labels = new List<ScDText>();
        var usedPoints = new List<ScPoint>();
        foreach (var boundary in boundaries.Where(item => item.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase)))
        {
            for (var i = 0; i < boundary.Vertices.Count; i++)
            {
                var point = boundary.Vertices[i];
                // A vertex counts as a boundary location when it lies within 0.1 of any merged
                // corner point. Otherwise it receives the new-monument label.
                var isBoundaryLocation = boundaryCornerLocations.Any(candidate => ScPoint.PreciseDistance(candidate, point) <= 0.1);
                var label = isBoundaryLocation ? options.BoundaryMonumentLabel : options.NewMonumentLabel;
                if (isBoundaryLocation && options.SkipBoundaryMonumentLabel)
                {
                    continue;
                }

                if (!isBoundaryLocation && options.SkipNewMonumentLabel)
                {
                    continue;
                }

                // The skip flags are checked before the text, so an enabled category with an empty
                // label still produces no text.
                if (string.IsNullOrEmpty(label))
                {
                    continue;
                }

                var text = new ScDText(point, label, (float)textHeight, StringTable.bTk(), StringTable.bHx(), StringTable.bHv(), -1, textStyle);
                text.SetXData(BuildXData(
                    StringTable.aXS(),
                    isBoundaryLocation ? StringTable.od() : StringTable.oF(),
                    boundary.LayerName,
                    point,
                    boundary.EnsureHandle(),
                    i,
                    i + 1));
                labels.Add(text);
                if (isBoundaryLocation)
                {
                    // Only boundary-location vertices are remembered. The second loop uses this
                    // list to avoid labelling the same corner twice.
                    usedPoints.Add(point);
                }
            }
        }

        if (!options.SkipBoundaryMonumentLabel && !string.IsNullOrEmpty(options.BoundaryMonumentLabel))
        {
            // Every corner point not already labelled by a StringTable.jF() vertex gets a boundary
            // label. Its extended data carries no parent handle or indexes, only the
            // StringTable.bTN() parent layer text.
            foreach (var point in boundaryCornerLocations)
            {
                if (usedPoints.Any(candidate => ScPoint.PreciseDistance(candidate, point) <= 0.1))
                {
                    continue;
                }

                var text = new ScDText(point, options.BoundaryMonumentLabel, (float)textHeight, StringTable.bTk(), StringTable.bHx(), StringTable.bHv(), -1, textStyle);
                text.SetXData(BuildXData(StringTable.aXS(), StringTable.od(), StringTable.bTN(), point));
                labels.Add(text);
                usedPoints.Add(point);
            }
        }

        return labels;
    }

    private static CreateCornerMonOptions ResolveLabels(CadNodSidecarData sidecar, CreateCornerMonOptions options)
    {
        // Each label falls back first to one sidecar key, then to a second key, then to a fixed
        // string. The first non-blank value wins.
        var boundaryFromSidecar = ReadFirstNonEmptyValue(
            ReadSidecarValue(sidecar, StringTable.bTn()),
            ReadSidecarValue(sidecar, StringTable.bTO()),
            StringTable.bTo());
        var newFromSidecar = ReadFirstNonEmptyValue(
            ReadSidecarValue(sidecar, StringTable.bTP()),
            ReadSidecarValue(sidecar, StringTable.bTp()),
            StringTable.bTQ());

        // The with expression yields a new options instance. Labels given in options win unless
        // they are null or whitespace.
        var resolved = options with
        {
            BoundaryMonumentLabel = string.IsNullOrWhiteSpace(options.BoundaryMonumentLabel)
                ? boundaryFromSidecar
                : options.BoundaryMonumentLabel,
            NewMonumentLabel = string.IsNullOrWhiteSpace(options.NewMonumentLabel)
                ? newFromSidecar
                : options.NewMonumentLabel
        };
        return resolved;
    }

    private static int RemoveDuplicateEntities(List<ScEntity> entities)
    {
        var signatures = new HashSet<string>(StringComparer.Ordinal);
        var removed = 0;
        for (var i = 0; i < entities.Count; i++)
        {
            if (entities[i] is not ScText text)
            {
                continue;
            }

            // The key is exact: the type name, the trimmed text and the unrounded coordinate
            // strings. Texts only 0.001 apart are therefore kept as distinct.
            var signature = $"{text.GetType().FullName}{StringTable.Bbd()}{text.TextString.Trim()}{StringTable.BBJ()}{BuildCoordinateKey(text.InsertionPoint)}";
            if (!signatures.Add(signature))
            {
                // The first occurrence is kept. Decrementing i after RemoveAt makes the shifted
                // next element get checked instead of skipped.
                entities.RemoveAt(i);
                i--;
                removed++;
            }
        }

        return removed;
    }

    private static List<ScPoint> DistinctPoints(IEnumerable<ScPoint> points)
    {
        var distinct = new List<ScPoint>();
        foreach (var point in points)
        {
            // The merge is greedy and order-dependent. Take points A, B 0.08 from A, and C 0.08
            // beyond B. A is kept, B is dropped, and C is kept because it is 0.16 from A.
            if (!distinct.Any(candidate => ScPoint.PreciseDistance(candidate, point) <= 0.1))
            {
                distinct.Add(point);
            }
        }

        return distinct;
    }

    private static int EnforceLayerDuplicateRemoval(List<ScEntity> entities)
    {
        var signatures = new Dictionary<string, ScEntity>(StringComparer.Ordinal);
        var removed = 0;
        for (var i = 0; i < entities.Count; i++)
        {
            var entity = entities[i];
            // Source boundary polylines are never removed here, even if two share identical
            // bounds.
            if (MainBoundaryCornerLayerSet.Contains(entity.LayerName))
            {
                continue;
            }

            var signature = BuildEntitySignature(entity);
            // Any later entity of the same type with the same bounds is removed. This applies
            // across all layers outside MainBoundaryCornerLayerSet, including entities that
            // existed before the run.
            if (!signatures.TryAdd(signature, entity))
            {
                entities.RemoveAt(i);
                i--;
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Bounds are formatted in invariant culture and compared exactly, with no tolerance.
    /// </summary>
    private static string BuildEntitySignature(ScEntity entity)
        => string.Create(CultureInfo.InvariantCulture, $"{entity.GetType().FullName}{StringTable.Bbd()}{entity.GetBounds().Left.ToString(CultureInfo.InvariantCulture)}{StringTable.BBj()}{entity.GetBounds().Top.ToString(CultureInfo.InvariantCulture)}{StringTable.BBj()}{entity.GetBounds().Right.ToString(CultureInfo.InvariantCulture)}{StringTable.BBj()}{entity.GetBounds().Bottom.ToString(CultureInfo.InvariantCulture)}");

    private static void AssignEntityIndices(CadDrawing document, IReadOnlyList<ScEntity> outputEntities)
    {
        document.RemoveEntitiesWithUndo(document.Entities.ToList(), StringTable.bTR());
        document.AddEntitiesWithUndo(outputEntities, StringTable.aXS());
    }

    private static void AssignObjectHandles(CadDrawing document)
    {
        // The filter matches entities on the two marker circle layers, StringTable.bhL() and
        // StringTable.bhl().
        var entities = document.Entities.Where(IsBoundaryCornerLayer).ToList();
        if (entities.Count == 0)
        {
            return;
        }

        var handles = new HashSet<ScEntity>(entities);
        var existing = new List<ScEntity>();
        // All other entities keep their relative order and come first. The matched entities follow
        // in their own original order.
        existing.AddRange(document.Entities.Where(item => !handles.Contains(item)));
        existing.AddRange(entities);
        List<ScEntity> final = existing;

        document.RemoveEntitiesWithUndo(document.Entities.ToList(), StringTable.bTr());
        document.AddEntitiesWithUndo(final, StringTable.bTr());
    }

    private static double ReadDouble(CadNodSidecarData sidecar, string key, double defaultValue)
    {
        string raw = ReadSidecarValue(sidecar, key);
        // Invariant parsing is tried first. The current culture with thousands separators is the
        // fallback. For example, "1,5" fails the invariant parse but reads as 1.5 under a
        // comma-decimal culture. A blank string fails both attempts and yields the default.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
            !double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
        {
            return defaultValue;
        }

        return value;
    }

    private static string ReadSidecarValue(CadNodSidecarData sidecar, string key)
    {
        // The current value set is checked first. The StringTable.boq() dictionary is consulted
        // only when the key is absent there or its value is blank.
        if (SidecarStore.CollectStringValues(sidecar, StringTable.pl()).TryGetValue(key, out string value)
            && !string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        if (sidecar.Dictionaries.TryGetValue(StringTable.boq(), out Dictionary<string, object?>? legacy)
            && legacy.TryGetValue(key, out object? legacyValue))
        {
            // Legacy values may be any object. They are converted with invariant culture, and null
            // becomes an empty string.
            string legacyText = Convert.ToString(legacyValue, CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(legacyText))
            {
                return legacyText.Trim();
            }
        }

        return string.Empty;
    }

    private static string ReadFirstNonEmptyValue(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static CadXData BuildXData(
        string primaryAppName,
        string kind,
        string parentLayer,
        ScPoint point,
        string parentHandle = null,
        int? parentStart = null,
        int? parentEnd = null)
    {
        // The item order is fixed: app name, kind and parent layer; then an optional handle,
        // optional start text and optional end as both a long and text; then X and Y as prefixed
        // text and as doubles. The first three and the last four are always present. A fully
        // linked entry has 11 items, and a corner label without a parent has 7.
        var items = new List<CadXDataItem>(3)
        {
            CadXDataItem.FromString(primaryAppName),
            CadXDataItem.FromString(kind),
            CadXDataItem.FromString(parentLayer)
        };
        if (!string.IsNullOrWhiteSpace(parentHandle))
        {
            items.Add(CadXDataItem.FromHandle(parentHandle));
        }

        if (parentStart.HasValue)
        {
            items.Add(CadXDataItem.FromString(StringTable.bSF() + parentStart.Value.ToString(CultureInfo.InvariantCulture)));
        }

        if (parentEnd.HasValue)
        {
            items.Add(CadXDataItem.FromLongInteger(parentEnd.Value));
            items.Add(CadXDataItem.FromString(StringTable.bSf() + parentEnd.Value.ToString(CultureInfo.InvariantCulture)));
        }

        items.Add(CadXDataItem.FromString(StringTable.bSG() + point.PreciseX.ToString(CultureInfo.InvariantCulture)));
        items.Add(CadXDataItem.FromString(StringTable.bSg() + point.PreciseY.ToString(CultureInfo.InvariantCulture)));
        items.Add(CadXDataItem.FromDouble(point.PreciseX));
        items.Add(CadXDataItem.FromDouble(point.PreciseY));

        return new CadXData
        {
            ApplicationName = StringTable.bLc(),
            Items = items
        };
    }

    private static ScPoint ComputeCentroid(IReadOnlyList<ScPoint> points)
    {
        // An empty list returns the origin rather than letting Average throw on an empty sequence.
        if (points.Count == 0)
        {
            return new ScPoint(0, 0, 0);
        }

        var x = points.Average(point => point.PreciseX);
        var y = points.Average(point => point.PreciseY);
        return new ScPoint(x, y, 0);
    }

    private static bool IsBoundaryCornerLayer(ScEntity item)
        => item.LayerName.Equals(StringTable.bhL(), StringComparison.OrdinalIgnoreCase)
            || item.LayerName.Equals(StringTable.bhl(), StringComparison.OrdinalIgnoreCase);

    private static string BuildCoordinateKey(ScPoint point)
        => string.Create(CultureInfo.InvariantCulture, $"{point.PreciseX.ToString(CultureInfo.InvariantCulture)}{StringTable.BBj()}{point.PreciseY.ToString(CultureInfo.InvariantCulture)}");

    private static void Write(
        CadNodSidecarData sidecar,
        CreateCornerMonOptions options,
        CreateCornerMonResult result)
    {
        // Booleans are stored as lowercase "true" or "false", and counts as invariant integers. A
        // UTC timestamp is written alongside them on each call.
        SidecarStore.StoreValueSet(
            sidecar,
            StringTable.aXS(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.boR()] = StringTable.aXS(),
                [StringTable.bSH()] = StringTable.bTS(),
                [StringTable.od()] = options.BoundaryMonumentLabel,
                [StringTable.oF()] = options.NewMonumentLabel,
                [StringTable.BnS()] = options.SkipBoundaryMonumentLabel.ToString().ToLowerInvariant(),
                [StringTable.BnT()] = options.SkipNewMonumentLabel.ToString().ToLowerInvariant(),
                [StringTable.BnU()] = options.AddBoundaryDoubleCircle.ToString().ToLowerInvariant(),
                [StringTable.BnV()] = options.SkipWipeout.ToString().ToLowerInvariant(),
                [StringTable.bTs()] = options.ReduceMotherLotMonumentDiameter50.ToString().ToLowerInvariant(),
                [StringTable.bSK()] = result.CornerMonumentCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bTT()] = result.BoundaryCornerMonumentCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bTt()] = result.WipeoutCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bTU()] = result.LabelCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bTu()] = result.DuplicateTextRemovedCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bTV()] = result.DuplicateObjectRemovedCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture)
            },
            true);
    }
}
