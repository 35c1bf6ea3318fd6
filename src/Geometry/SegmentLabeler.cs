/*
 * Creates, tags and later re-positions text labels for line and polyline segments of a CAD
 * drawing. CollectSegments turns entities into segments; AddDimensionLabels or AddTextLabels then
 * builds text through one shared LabelFactory. Each text gets an XData marker holding the source
 * entity handle, segment index, text mode, placement and label part, and each batch is added in
 * one undoable step. LinkLabelsToSegments reads those markers back, finds the segment's current
 * geometry and moves and rotates each label to match. Distance and bearing text comes from
 * GeoMath, using the given preferences dictionary or, when none is given, the preferences file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace Geometry;

public sealed class SegmentLabeler
{
    private readonly LabelFactory annotations = new();

    public int AddDimensionLabels(CadDrawing package, IEnumerable<SegmentHit> segments, SegmentLabelTextMode labelMode, SegmentLabelPlacement placementMode, string layerName, IReadOnlyDictionary<string, string>? preferences = null)
    {
        var createdEntities = new List<ScEntity>();
        var textHeightValue = GetDrawingTextHeight(preferences);
        foreach (var segment in segments)
        {
            // Base placement or Idle mode gives one label per segment, bottom-centred on the
            // midpoint, with its text from BuildLabelText. Every other combination gives a bearing
            // label and a distance label placed on opposite sides of the segment.
            if (placementMode == SegmentLabelPlacement.Base || labelMode == SegmentLabelTextMode.Idle)
            {
                string value = BuildLabelText(segment.Start, segment.End, labelMode, preferences);
                var anchor = TextInsertionAligner.Midpoint(segment.Start, segment.End);
                var onlineText = annotations.CreateText(package, anchor, value, new LabelCreationOptions(layerName, textHeightValue, StringTable.bHx(), TextAttachmentPoint.BottomCenter, GetSegmentAngle(segment.Start, segment.End), StringTable.dgm()));
                ApplyOutputMarker(onlineText, segment, labelMode, placementMode, SegmentLabelPart.Dxf);
                createdEntities.Add(onlineText);
                continue;
            }
            float angle = TextInsertionAligner.ComputeAngleDegrees(segment.Start, segment.End);
            // The bearing label moves one text height along the left-hand normal, and the distance
            // label moves 1.2 heights the other way. With height 2 on a segment from (0,0) to
            // (10,0), the labels sit at (5,2) and (5,-2.4).
            var offsetDirection = CalculateOffsetPoint(TextInsertionAligner.Midpoint(segment.Start, segment.End), segment.Start, segment.End, textHeightValue);
            var reverseOffsetDirection = CalculateOffsetPoint(TextInsertionAligner.Midpoint(segment.Start, segment.End), segment.Start, segment.End, -textHeightValue * 1.2f);
            // Syncing gives degrees-minutes-seconds; Failed and any other non-Idle mode that
            // reaches here get the decimal bearing.
            var angleText = labelMode == SegmentLabelTextMode.Syncing ? FormatBearingDms(segment.Start, segment.End, preferences) : FormatBearingDecimal(segment.Start, segment.End, preferences);
            var forward = annotations.CreateText(package, offsetDirection, angleText, new LabelCreationOptions(layerName, textHeightValue, StringTable.bHx(), TextAttachmentPoint.MiddleCenter, angle, StringTable.dgm()));
            var reverse = annotations.CreateText(package, reverseOffsetDirection, FormatDistance(segment.Start, segment.End, preferences), new LabelCreationOptions(layerName, textHeightValue, StringTable.bHx(), TextAttachmentPoint.MiddleCenter, angle, StringTable.dgm()));
            // Each label of the pair gets its own label part in its marker, so the two labels
            // from one segment stay distinct.
            ApplyOutputMarker(forward, segment, labelMode, placementMode, SegmentLabelPart.Shp);
            ApplyOutputMarker(reverse, segment, labelMode, placementMode, SegmentLabelPart.Pdf);
            createdEntities.Add(forward);
            createdEntities.Add(reverse);
        }
        package.AddEntitiesWithUndo(createdEntities, StringTable.dgN());
        // One entity is counted per segment in the single-label branch and two in the pair branch,
        // so the result can be up to twice the segment count.
        return createdEntities.Count;
    }

    public int AddTextLabels(CadDrawing package, IEnumerable<SegmentHit> segments, string labelText)
    {
        var createdEntities = new List<ScEntity>();
        // The height comes from the package default, not from preferences as it does for dimension
        // labels.
        float textHeightValue = LabelFactory.GetDefaultTextHeight(package);
        foreach (var segment in segments)
        {
            var text = annotations.CreateText(package, TextInsertionAligner.Midpoint(segment.Start, segment.End), labelText, new LabelCreationOptions(StringTable.CachedText12537(), textHeightValue, StringTable.bHx(), TextAttachmentPoint.MiddleCenter, TextInsertionAligner.ComputeAngleDegrees(segment.Start, segment.End), StringTable.dgn()));
            // Marked as Idle, Base and Dxf, so relinking later puts the text back on the midpoint
            // with no side offset.
            ApplyOutputMarker(text, segment, SegmentLabelTextMode.Idle, SegmentLabelPlacement.Base, SegmentLabelPart.Dxf);
            createdEntities.Add(text);
        }
        package.AddEntitiesWithUndo(createdEntities, StringTable.dgO());
        return createdEntities.Count;
    }

    public int LinkLabelsToSegments(CadDrawing package)
    {
        // Handles are keyed case-insensitively. ToDictionary throws if two entities report the
        // same handle.
        var entityLookup = package.Entities.ToDictionary(entity => entity.EnsureHandle(), StringComparer.OrdinalIgnoreCase);
        // Only texts under application name dGG that carry the dgm or dgn tag count as labels from
        // this class.
        var managedLabels = package.Entities
            .OfType<ScText>()
            .Where(text => text.XData.ApplicationName.Equals(StringTable.dGG(), StringComparison.OrdinalIgnoreCase)
                && text.XData.Items.Any(item => item.StringValue == StringTable.dgm() || item.StringValue == StringTable.dgn()))
            .ToList();
        // With nothing to relink, no undo checkpoint is recorded and the drawing is not marked
        // dirty.
        if (managedLabels.Count == 0)
        {
            return 0;
        }

        package.RecordUndoCheckpoint();
        // The checkpoint comes before any label is moved, so the whole relink can be undone at
        // once.
        int updated = 0;
        foreach (var label in managedLabels)
        {
            var segment = TryResolveManagedLabelSegment(label, entityLookup);
            // A label whose source entity is gone, or whose segment index no longer exists, is
            // left where it is and not counted.
            if (segment == null)
            {
                continue;
            }

            // Relinked labels are moved to the segment midpoint, keeping the side offset of the
            // bearing and distance labels that were first placed beside the segment.
            var anchor = TextInsertionAligner.Midpoint(segment.Start, segment.End);
            // In the order ApplyOutputMarker writes its integers, the fourth is the label part.
            // Fewer than four integers gives null, which keeps the label on the midpoint.
            var detailMode = label.XData.Items.Where(item => item.IntegerValue.HasValue).Select(item => item.IntegerValue).ElementAtOrDefault(3);
            if (detailMode == (int)SegmentLabelPart.Shp)
            {
                // The height is read from the preferences file, not from the preferences given at
                // creation, so the offset can differ from the first placement.
                anchor = CalculateOffsetPoint(anchor, segment.Start, segment.End, GetDrawingTextHeight(null));
            }
            else if (detailMode == (int)SegmentLabelPart.Pdf)
            {
                anchor = CalculateOffsetPoint(anchor, segment.Start, segment.End, -GetDrawingTextHeight(null) * 1.2f);
            }

            label.SetInsertionPoint(anchor);
            label.SetRotationDegrees(GetSegmentAngle(segment.Start, segment.End));
            updated++;
        }

        package.MarkDirty();
        return updated;
    }

    public static IReadOnlyList<SegmentHit> CollectSegments(IEnumerable<ScEntity> source)
    {
        var segments = new List<SegmentHit>();
        foreach (var entity in source)
        {
            if (entity is ScLine line)
            {
                // A line is a single segment, always at index 0.
                segments.Add(new SegmentHit(entity, 0, line.Start, line.End));
            }
            else if (entity is ScPolyline polyline)
            {
                for (int index = 0; index < polyline.SegmentCount; index++)
                {
                    // Indices where TryGetSegment fails are skipped, so each stored index is still
                    // the polyline's own index, which relinking matches on.
                    if (polyline.TryGetSegment(index, out var start, out var end))
                    {
                        segments.Add(new SegmentHit(entity, index, start, end));
                    }
                }
            }
        }

        return segments;
    }

    public static string BuildLabelText(ScPoint start, ScPoint end, SegmentLabelTextMode labelMode, IReadOnlyDictionary<string, string>? preferences = null)
    {
        string distanceLabel = FormatDistance(start, end, preferences);
        // Syncing and Failed join the bearing and the distance with the dgo separator. Any other
        // mode gives the distance alone.
        return labelMode switch
        {
            SegmentLabelTextMode.Syncing => FormatBearingDms(start, end, preferences) + StringTable.dgo() + distanceLabel,
            SegmentLabelTextMode.Failed => FormatBearingDecimal(start, end, preferences) + StringTable.dgo() + distanceLabel,
            _ => distanceLabel
        };
    }

    private static void ApplyOutputMarker(ScText text, SegmentHit segment, SegmentLabelTextMode labelMode, SegmentLabelPlacement placementMode, SegmentLabelPart detailMode)
    {
        // The string of the first existing XData item is kept, or dgm when there is none. It is
        // followed by the bve-prefixed handle, then the segment index, mode, placement and part as
        // long integers, in the order the reading code expects.
        text.SetXData(LabelFactory.BuildXData(
            text.XData.Items.FirstOrDefault()?.StringValue ?? StringTable.dgm(),
            new[]
            {
                CadXDataItem.FromString(StringTable.bve() + segment.Source.EnsureHandle()),
                CadXDataItem.FromLongInteger(segment.SegmentIndex),
                CadXDataItem.FromLongInteger((int)labelMode),
                CadXDataItem.FromLongInteger((int)placementMode),
                CadXDataItem.FromLongInteger((int)detailMode)
            }));
    }

    private static SegmentHit? TryResolveManagedLabelSegment(ScText label, IReadOnlyDictionary<string, ScEntity> entityLookup)
    {
        // The handle is the first string starting with the bve prefix, with that prefix stripped.
        // Without such a string it is null and the label stays unresolved.
        string? handle = label.XData.Items
            .Select(item => item.StringValue)
            .FirstOrDefault(value => value?.StartsWith(StringTable.bve(), StringComparison.OrdinalIgnoreCase) ?? false)?[StringTable.bve().Length..];
        // The first integer item is the segment index written by ApplyOutputMarker. It is 0 if
        // there is no integer item.
        int segmentIndex = label.XData.Items.FirstOrDefault(item => item.IntegerValue.HasValue)?.IntegerValue ?? 0;
        if (handle == null || !entityLookup.TryGetValue(handle, out var entity))
        {
            return null;
        }

        // Returns null when the entity no longer has a segment at that index, for example after a
        // polyline loses vertices.
        return CollectSegments(new[] { entity }).FirstOrDefault(segment => segment.SegmentIndex == segmentIndex);
    }

    private static ScPoint CalculateOffsetPoint(ScPoint point, ScPoint start, ScPoint end, double distance)
    {
        double dx = end.PreciseX - start.PreciseX;
        double dy = end.PreciseY - start.PreciseY;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        // A zero-length segment has no direction, so the point is returned unshifted instead of
        // dividing by zero.
        if (length <= 1e-9)
        {
            return point;
        }

        // Adds distance times the unit left normal (-dy, dx)/length. For (0,0) to (3,4) and
        // distance 5, the point moves by (-4, 3).
        return new ScPoint(point.PreciseX + (-(dy / length) * distance), point.PreciseY + ((dx / length) * distance), point.PreciseZ);
    }

    private static float GetSegmentAngle(ScPoint start, ScPoint end)
        => TextInsertionAligner.ComputeAngleDegrees(start, end);

    private static string FormatDistance(ScPoint start, ScPoint end, IReadOnlyDictionary<string, string>? preferences)
    {
        int decimals = GeoMath.ReadPrecision(GetReadOnlyConfiguration(preferences));
        return GeoMath.FormatRounded(GeoMath.Distance(start, end), decimals) + StringTable.bKh();
    }

    private static string FormatBearingDms(ScPoint start, ScPoint end, IReadOnlyDictionary<string, string>? preferences)
    {
        var configuration = GetReadOnlyConfiguration(preferences);
        return GeoMath.FormatQuadrantBearing(GeoMath.Bearing(start, end), configuration);
    }

    private static string FormatBearingDecimal(ScPoint start, ScPoint end, IReadOnlyDictionary<string, string>? preferences)
    {
        var configuration = GetReadOnlyConfiguration(preferences);
        double bearing = GeoMath.Bearing(start, end);
        // When preference dgP equals dgp, ignoring case, the opposite direction is shown; a
        // bearing of 30 becomes 210 before normalizing.
        if (RequiresReversedBearing(configuration))
        {
            bearing = GeoMath.NormalizeAngle(bearing + 180d);
        }

        return GeoMath.FormatDegreeMinutes(bearing, configuration, StringTable.Bnb());
    }

    /// <summary>
    /// A null argument makes each call read the preferences file again.
    /// </summary>
    private static IReadOnlyDictionary<string, string> GetReadOnlyConfiguration(IReadOnlyDictionary<string, string>? preferences)
        => preferences ?? PreferencesSidecar.ReadPreferencesFile(null);

    private static bool RequiresReversedBearing(IReadOnlyDictionary<string, string> preferences)
        => preferences.TryGetValue(StringTable.dgP(), out string? value)
            && value.Equals(StringTable.dgp(), StringComparison.OrdinalIgnoreCase);

    private static float GetDrawingTextHeight(IReadOnlyDictionary<string, string>? preferences)
    {
        // The text height is a scale factor computed from the bOr preference, with 2 as the last
        // argument.
        return (float)PreferencesSidecar.ComputeScaleFactorFromValues(
            preferences ?? PreferencesSidecar.ReadPreferencesFile(null),
            StringTable.bOr(),
            2d);
    }
}
