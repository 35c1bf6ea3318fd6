/*
 * Picks an adjoining-parcel label for one boundary course by matching its segment against rendered
 * CAD entities. ResolveBoundary first scans lines on one layer for a collinear match that carries
 * an XData string. If none is found, it walks four polyline layers in a fixed order and, on each
 * layer, takes the polyline whose parallel, overlapping segment has the nearest midpoint. That
 * polyline's label is built from the XData read by GetEntityCode and GetEntityLabel. The match
 * tolerance comes from a digit count in the profile dictionary, and FormatReport renders any
 * resulting callout as one invariant-culture line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Validation;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace TiePoints;

/// <summary>
/// Resolves the adjoining-parcel label for a boundary course from the parcel data held by CAD entities.
/// </summary>
internal static class CadLabelResolver
{
    /// <summary>
    /// Five layer names, compared case-insensitively through HasLayer. IsTraceableEntity accepts
    /// entities on any of them, and ResolveBoundary draws its search layers from this same set.
    /// </summary>
    private static readonly string[] SubjectBoundaryLayers =
    {
        StringTable.jF(), StringTable.jI(), StringTable.jJ(), StringTable.jH(), StringTable.bvy()
    };

    /// <summary>
    /// Floor for the collinear line pass only. With the default tolerance of 0.001, Math.Max raises
    /// the gap bound to 0.05.
    /// </summary>
    private const double MinimumExplicitLineTolerance = 0.05;
    /// <summary>
    /// IsCollinear requires shared length above this, so lines that only touch end to end, or share
    /// 0.1 or less, are rejected.
    /// </summary>
    private const double MinimumOverlapLength = 0.1;

    /// <summary>
    /// True only for an entity that is not render-suppressed, sits on one of the subject layers,
    /// and is a polyline or a line.
    /// </summary>
    public static bool IsTraceableEntity(ScEntity entity) =>
        !entity.IsRenderSuppressed
        && SubjectBoundaryLayers.Any(layer => HasLayer(entity, layer))
        && entity is ScPolyline or ScLine;

    public static BoundaryAdjoiningCallout ResolveBoundary(
        ScPoint edgeStart,
        ScPoint edgeEnd,
        string courseLabel,
        string subjectParcelLabel,
        ScPolyline nearestPropertyEdge,
        IReadOnlyList<ScEntity> renderedEntities,
        IReadOnlyDictionary<string, string> profile,
        bool isFirstRecord,
        double? measuredLength = null)
    {
        var edge = new LineSegment(edgeStart, edgeEnd);
        // The coordinate tolerance is the gap and overlap bound for every match below.
        var tolerance = CoordinateTolerance(profile);

        // Prefer an exact line with parcel identity.
        foreach (var entity in OrderedEntities(renderedEntities, StringTable.bvy()))
        {
            if (entity is not ScLine candidate)
            {
                continue;
            }

            var candidateLine = new LineSegment(candidate.Start, candidate.End);
            // Checks the line against the course using the widened gap bound, so small drafting
            // offsets still match here but not in the polyline pass.
            if (!IsCollinear(edge, candidateLine, Math.Max(tolerance, MinimumExplicitLineTolerance)))
            {
                continue;
            }

            // The explicit label is the line's first trimmed XData string. A collinear line
            // without one is passed over, so a later line can still win. The first qualifying line
            // in input order wins, not the closest one.
            var explicitLabel = ParcelNumberFromCalloutFlag(entity);
            if (!string.IsNullOrWhiteSpace(explicitLabel))
            {
                return BoundaryAdjoiningCallout.From(
                    Title(explicitLabel),
                    StringTable.CxB(),
                    entity.LayerName,
                    entity.EnsureHandle(),
                    $"{StringTable.Cxb()}{courseLabel}{StringTable.CxC()}");
            }
        }

        // Layer order decides precedence. The first layer that yields any match returns, even if a
        // later layer holds a closer polyline.
        foreach (var layer in new[] { StringTable.jI(), StringTable.jJ(), StringTable.jF(), StringTable.jH() })
        {
            if (TryFindExplicitAdjoiningParcel(
                    edge,
                    subjectParcelLabel,
                    nearestPropertyEdge,
                    layer,
                    renderedEntities,
                    profile,
                    tolerance,
                    out var match))
            {
                // The with-expression keeps the matched label, type, layer and handle and replaces
                // only the empty Reason.
                return match with { Reason = $"{StringTable.Cxb()}{courseLabel}{StringTable.Cxc()}{layer}{StringTable.CxD()}" };
            }
        }

        // Fallback callout carries only a reason, which embeds the tolerance in invariant form,
        // e.g. "0.001" for the default three digits.
        return BoundaryAdjoiningCallout.From(
            string.Concat(
                StringTable.Cxb(),
                courseLabel,
                StringTable.Cxd(),
                tolerance.ToString(CultureInfo.InvariantCulture)));
    }

    public static string FormatReport(
        string first,
        string second,
        ScPoint start,
        ScPoint end,
        BoundaryAdjoiningCallout callout)
    {
        // Blank label and type are replaced with one placeholder string, so the report never shows
        // empty fields there.
        var label = string.IsNullOrWhiteSpace(callout.Label) ? StringTable.CxE() : callout.Label;
        var adjoiningType = string.IsNullOrWhiteSpace(callout.AdjoiningType) ? StringTable.CxE() : callout.AdjoiningType;
        // Source is the layer alone, or layer plus separator plus handle when a handle exists. A
        // blank layer gives a placeholder even when a handle is present.
        var source = string.IsNullOrWhiteSpace(callout.SourceLayer)
            ? StringTable.Cxe()
            : string.IsNullOrWhiteSpace(callout.SourceEntityHandle)
                ? callout.SourceLayer
                : callout.SourceLayer + StringTable.BBL() + callout.SourceEntityHandle;

        // Format arguments are indexed 0 to 9 in this order: first, second, start X and Y, end X
        // and Y, type, label, source, reason.
        return string.Format(
            CultureInfo.InvariantCulture,
            StringTable.CxF(),
            first,
            second,
            start.PreciseX,
            start.PreciseY,
            end.PreciseX,
            end.PreciseY,
            adjoiningType,
            label,
            source,
            callout.Reason);
    }

    /// <summary>
    /// Returns the first XData string that is a JSON object holding one of four owner keys.
    /// Otherwise it returns the first raw string, or a sentinel when there is none.
    /// TryFindExplicitAdjoiningParcel treats that sentinel as missing.
    /// </summary>
    public static string GetEntityCode(ScEntity entity)
    {
        var values = ReadXDataStrings(entity);

        foreach (var value in values)
        {
            if (TryGetJsonString(value, new[] { StringTable.bVL(), StringTable.cS(), StringTable.bVl(), StringTable.aKM() }, out var owner))
            {
                return owner ?? StringTable.bPE();
            }
        }

        if (values.Count <= 0)
        {
            return StringTable.bPE();
        }

        return values[0];
    }

    /// <summary>
    /// Strings are tried in order, and the first one that holds a JSON name key or matches the
    /// identifier pattern returns at once, even if normalization leaves it empty. Only when none
    /// match is the third string tried, and then only if it passes IsUsableParcelName.
    /// </summary>
    public static string GetEntityLabel(ScEntity entity)
    {
        var values = ReadXDataStrings(entity);

        foreach (var value in values)
        {
            if (TryGetJsonString(value, new[] { StringTable.bVn(), StringTable.tp(), StringTable.WJ(), StringTable.bWc() }, out var name))
            {
                return ParcelOwnerFromXDataValue(name);
            }

            var identifierMatch = Regex.Match(value, StringTable.CwT(), RegexOptions.IgnoreCase);
            if (identifierMatch.Success)
            {
                return ParcelOwnerFromXDataValue(identifierMatch.Groups[1].Value);
            }
        }

        if (values.Count >= 3)
        {
            var fallbackName = ParcelOwnerFromXDataValue(values[2]);
            if (IsUsableParcelName(fallbackName))
            {
                return fallbackName;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Picks, within one layer, the polyline nearest to the edge by midpoint distance. Candidates
    /// must pass an owner check, a self-exclusion check and the parallel-overlap test, and their
    /// label must not be blank.
    /// </summary>
    private static bool TryFindExplicitAdjoiningParcel(
        LineSegment edge,
        string subjectParcelLabel,
        ScPolyline nearestPropertyEdge,
        string layer,
        IReadOnlyList<ScEntity> renderedEntities,
        IReadOnlyDictionary<string, string> profile,
        double tolerance,
        out BoundaryAdjoiningCallout result)
    {
        // Result holds a blank callout whenever the method returns false.
        result = BoundaryAdjoiningCallout.From(string.Empty);
        double bestDistance = double.MaxValue;
        ScEntity? bestEntity = null;
        var bestLabel = string.Empty;

        foreach (var entity in OrderedEntities(renderedEntities, layer))
        {
            // The subject's own nearest property edge is excluded by reference, not by geometry.
            if (entity is not ScPolyline polyline || ReferenceEquals(polyline, nearestPropertyEdge))
            {
                continue;
            }

            var ownerLabel = GetEntityCode(polyline);
            // A missing owner, or the sentinel that GetEntityCode returns, means the polyline
            // cannot be labeled.
            if (string.IsNullOrWhiteSpace(ownerLabel) || ownerLabel.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A polyline on the subject edge's layer whose owner equals the subject label after
            // DigitsOnly normalization is the subject parcel itself, so it is skipped.
            if (HasLayer(polyline, nearestPropertyEdge.LayerName)
                && DigitsOnly(ownerLabel).Equals(DigitsOnly(subjectParcelLabel), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Distance is checked before the label is built, to avoid work on farther candidates.
            // The strict comparison means ties keep the earlier entity.
            if (!TryGetNearestEdge(edge, polyline, tolerance, out var candidateLine, out var distance)
                || distance >= bestDistance)
            {
                continue;
            }

            var candidateName = GetEntityLabel(polyline);
            var candidateLabel = BuildLabel(layer, ownerLabel, candidateName, profile);
            // A blank label drops this candidate without touching the current best, so a farther
            // polyline with a usable label can still win.
            if (string.IsNullOrWhiteSpace(candidateLabel))
            {
                continue;
            }

            bestDistance = distance;
            bestEntity = polyline;
            bestLabel = Title(candidateLabel);
        }

        if (bestEntity is null)
        {
            return false;
        }

        // Reason is left empty here; ResolveBoundary fills it in.
        result = BoundaryAdjoiningCallout.From(
            bestLabel,
            layer,
            bestEntity.LayerName,
            bestEntity.EnsureHandle(),
            string.Empty);
        return true;
    }

    /// <summary>
    /// Filters without sorting, so input order is kept, and that order settles first-match and tie
    /// cases. Because &amp;&amp; binds tighter than ||, an empty layer list filters only suppressed
    /// entities.
    /// </summary>
    private static IEnumerable<ScEntity> OrderedEntities(
        IReadOnlyList<ScEntity> entities,
        params string[] layers)
    {
        foreach (var entity in entities)
        {
            if (entity.IsRenderSuppressed || layers.Length > 0 && !layers.Any(layer => HasLayer(entity, layer)))
            {
                continue;
            }

            yield return entity;
        }
    }

    /// <summary>
    /// Returns the overlapping parallel segment whose midpoint lies closest to the edge's midpoint.
    /// For edge (0,0)-(10,0) and segment (2,0.0005)-(8,0.0005), the distance is 0.0005. Segments
    /// that TryGetSegment cannot read are skipped.
    /// </summary>
    private static bool TryGetNearestEdge(
        LineSegment edge,
        ScPolyline polyline,
        double tolerance,
        out LineSegment candidate,
        out double distance)
    {
        candidate = default;
        distance = double.MaxValue;
        var found = false;

        for (var i = 0; i < polyline.SegmentCount; i++)
        {
            if (!polyline.TryGetSegment(i, out var start, out var end))
            {
                continue;
            }

            var line = new LineSegment(start, end);
            if (!OverlapsParallel(edge, line, tolerance))
            {
                continue;
            }

            var lineDistance = LineLength(Midpoint(edge), Midpoint(line));
            if (lineDistance >= distance)
            {
                continue;
            }

            distance = lineDistance;
            candidate = line;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Parallelism is the absolute cosine between the directions, so reversed segments still match.
    /// The 0.1 bound rejects angles beyond about 25.8 degrees, where the cosine is 0.9. Both
    /// endpoints of a must lie within the gap of b's infinite line.
    /// </summary>
    private static bool IsCollinear(LineSegment a, LineSegment b, double lineGapTolerance)
    {
        var aLength = LineLength(a.Start, a.End);
        var bLength = LineLength(b.Start, b.End);
        if (aLength < 0.001 || bLength < 0.001)
        {
            return false;
        }

        var aDx = a.End.PreciseX - a.Start.PreciseX;
        var aDy = a.End.PreciseY - a.Start.PreciseY;
        var bDx = b.End.PreciseX - b.Start.PreciseX;
        var bDy = b.End.PreciseY - b.Start.PreciseY;
        var parallelism = Math.Abs(aDx / aLength * (bDx / bLength) + aDy / aLength * (bDy / bLength));
        if (Math.Abs(parallelism - 1) > 0.1)
        {
            return false;
        }

        if (DistanceToInfiniteLine(a.Start, b) > lineGapTolerance
            || DistanceToInfiniteLine(a.End, b) > lineGapTolerance)
        {
            return false;
        }

        return OverlapLength(a, b) > MinimumOverlapLength;
    }

    /// <summary>
    /// Projects a's endpoints onto b's direction, with b.Start at 0, and clamps the result to [0,
    /// bLength]. For b (0,0)-(10,0) and a (8,0)-(15,0), the projections are 8 and 15, so the
    /// overlap is 10 - 8 = 2.
    /// </summary>
    private static double OverlapLength(LineSegment a, LineSegment b)
    {
        var bDx = b.End.PreciseX - b.Start.PreciseX;
        var bDy = b.End.PreciseY - b.Start.PreciseY;
        var bLength = LineLength(b.Start, b.End);
        if (bLength < 0.001)
        {
            return 0;
        }

        var unitX = bDx / bLength;
        var unitY = bDy / bLength;
        var aStart = (a.Start.PreciseX - b.Start.PreciseX) * unitX + (a.Start.PreciseY - b.Start.PreciseY) * unitY;
        var aEnd = (a.End.PreciseX - b.Start.PreciseX) * unitX + (a.End.PreciseY - b.Start.PreciseY) * unitY;
        if (aStart > aEnd)
        {
            (aStart, aEnd) = (aEnd, aStart);
        }

        var overlapStart = Math.Max(0, aStart);
        var overlapEnd = Math.Min(bLength, aEnd);
        return Math.Max(0, overlapEnd - overlapStart);
    }

    /// <summary>
    /// One value bounds every test: minimum length, the sine of the angle (cross product over the
    /// lengths), all four perpendicular distances, and the overlap. At 0.001 the angle must stay
    /// under about 0.057 degrees, and at 1 (zero digits) segments of length 1 or less are rejected.
    /// </summary>
    private static bool OverlapsParallel(
        LineSegment a,
        LineSegment b,
        double overlapFloor)
    {
        var aLength = LineLength(a.Start, a.End);
        var bLength = LineLength(b.Start, b.End);
        if (aLength <= overlapFloor || bLength <= overlapFloor)
        {
            return false;
        }

        var aDx = a.End.PreciseX - a.Start.PreciseX;
        var aDy = a.End.PreciseY - a.Start.PreciseY;
        var bDx = b.End.PreciseX - b.Start.PreciseX;
        var bDy = b.End.PreciseY - b.Start.PreciseY;
        if (Math.Abs(aDx * bDy - aDy * bDx) / (aLength * bLength) > overlapFloor)
        {
            return false;
        }

        if (DistanceToInfiniteLine(a.Start, b) > overlapFloor
            || DistanceToInfiniteLine(a.End, b) > overlapFloor
            || DistanceToInfiniteLine(b.Start, a) > overlapFloor
            || DistanceToInfiniteLine(b.End, a) > overlapFloor)
        {
            return false;
        }

        var unitX = aDx / aLength;
        var unitY = aDy / aLength;
        var bStart = (b.Start.PreciseX - a.Start.PreciseX) * unitX + (b.Start.PreciseY - a.Start.PreciseY) * unitY;
        var bEnd = (b.End.PreciseX - a.Start.PreciseX) * unitX + (b.End.PreciseY - a.Start.PreciseY) * unitY;
        var overlapStart = Math.Max(0, Math.Min(bStart, bEnd));
        var overlapEnd = Math.Min(aLength, Math.Max(bStart, bEnd));
        // The 1e-6 floor takes over when the profile tolerance is smaller, down to 1e-10, so a
        // bare touching contact never counts as overlap.
        return overlapEnd - overlapStart > Math.Max(overlapFloor, 1e-6);
    }

    /// <summary>
    /// Perpendicular distance is the cross product magnitude divided by the line length. A line of
    /// length 1e-12 or less falls back to point-to-point distance.
    /// </summary>
    private static double DistanceToInfiniteLine(ScPoint point, LineSegment line)
    {
        var dx = line.End.PreciseX - line.Start.PreciseX;
        var dy = line.End.PreciseY - line.Start.PreciseY;
        var length = LineLength(line.Start, line.End);
        if (length <= 1e-12)
        {
            return LineLength(point, line.Start);
        }

        var px = point.PreciseX - line.Start.PreciseX;
        var py = point.PreciseY - line.Start.PreciseY;
        return Math.Abs(dx * py - dy * px) / length;
    }

    /// <summary>
    /// Builds a layer-specific label from the owner code with the Cwt pattern removed. A blank
    /// result returns empty, which makes the caller skip the candidate.
    /// </summary>
    private static string BuildLabel(
        string layer,
        string ownerLabel,
        string name,
        IReadOnlyDictionary<string, string> profile)
    {
        var normalizedName = Regex.Replace(ownerLabel.Trim(), StringTable.Cwt(), string.Empty, RegexOptions.IgnoreCase);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return string.Empty;
        }

        // On this layer, a parcel name from XData is preferred. Otherwise the profile owner is
        // used, with its own fallback, and when that is blank only the prefix and number remain.
        if (layer.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            var parcelName = ParcelOwnerFromXDataValue(name);
            if (!string.IsNullOrWhiteSpace(parcelName))
            {
                return NameFormatter.FormatCalloutFlag(layer, normalizedName, parcelName);
            }

            var ownerValue = GetProfileValue(profile, StringTable.bvS(), StringTable.Bqh());
            if (string.IsNullOrWhiteSpace(ownerValue))
            {
                return StringTable.bSQ() + normalizedName;
            }

            return StringTable.bSQ() + normalizedName + StringTable.iR() + ownerValue;
        }

        if (layer.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is added only when the name does not already start with the given marker,
            // so it is never doubled.
            if (!normalizedName.StartsWith(StringTable.aur(), StringComparison.OrdinalIgnoreCase))
            {
                return StringTable.bPH() + normalizedName;
            }

            return normalizedName;
        }

        if (layer.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase)
            || layer.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            // These layers format the raw owner label, not the normalized one.
            return NameFormatter.FormatCalloutFlag(layer, ownerLabel, null);
        }

        // normalizedName is known to be non-blank here, so index 0 exists. The prefix is added
        // only to names that start with a digit.
        if (!char.IsDigit(normalizedName[0]))
        {
            return normalizedName;
        }

        return StringTable.bSQ() + normalizedName;
    }

    /// <summary>
    /// Group code 1000 is the DXF string code. Values are trimmed, blanks are dropped, and order is
    /// kept, which GetEntityCode and GetEntityLabel rely on for their first and third picks.
    /// </summary>
    private static List<string> ReadXDataStrings(ScEntity entity) =>
        entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select(item => item.StringValue.Trim())
            .ToList();

    private static string ParcelNumberFromCalloutFlag(ScEntity entity) =>
        ReadXDataStrings(entity).FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// A cheap prefix check skips parsing for non-JSON text, and malformed JSON is caught and read
    /// as no match. Names are tried in the given order, and the first property found decides. If
    /// that property is blank or not a string, the method returns false without trying later names.
    /// </summary>
    private static bool TryGetJsonString(string value, string[] names, out string? result)
    {
        result = null;
        if (!value.TrimStart().StartsWith(StringTable.Bbh(), StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(value);
            foreach (var name in names)
            {
                if (TryGetJsonProperty(document.RootElement, name, out var property))
                {
                    // Non-string values read as no match.
                    result = property.ValueKind == JsonValueKind.String ? property.GetString() : null;
                    return !string.IsNullOrWhiteSpace(result);
                }
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    /// <summary>
    /// Looks only at top-level properties, matched case-insensitively, and the first match in
    /// document order wins. A root that is not an object finds nothing.
    /// </summary>
    private static bool TryGetJsonProperty(JsonElement element, string name, out JsonElement property)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var child in element.EnumerateObject())
            {
                if (child.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    property = child.Value;
                    return true;
                }
            }
        }

        property = default;
        return false;
    }

    /// <summary>
    /// Null reads as empty. Two pattern removals are applied and the result is upper-cased, so
    /// comparisons ignore those fragments and letter case.
    /// </summary>
    private static string DigitsOnly(string? value) =>
        Regex.Replace(
            Regex.Replace(value ?? string.Empty, StringTable.Cww(), string.Empty, RegexOptions.IgnoreCase).Trim(),
            StringTable.bPI(),
            string.Empty
        ).ToUpperInvariant();

    private static string ParcelOwnerFromXDataValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // After the pattern removal, whitespace is trimmed, then any leading or trailing -, :, #
        // and comma characters. The result is then checked against placeholder values.
        var normalized = Regex.Replace(value, StringTable.CDe(), string.Empty, RegexOptions.IgnoreCase).Trim().Trim('-', ':', '#', ',');
        return IsNoisyOwner(normalized) ? string.Empty : normalized;
    }

    /// <summary>
    /// Eight placeholder values are rejected, compared case-insensitively. One of them is the
    /// sentinel GetEntityCode returns.
    /// </summary>
    private static bool IsNoisyOwner(string value) =>
        string.IsNullOrWhiteSpace(value)
        || value.Equals(StringTable.aNx(), StringComparison.OrdinalIgnoreCase)
        || value.Equals(StringTable.bST(), StringComparison.OrdinalIgnoreCase)
        || value.Equals(StringTable.bSt(), StringComparison.OrdinalIgnoreCase)
        || value.Equals(StringTable.BBk(), StringComparison.OrdinalIgnoreCase)
        || value.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase)
        || value.Equals(StringTable.bSU(), StringComparison.OrdinalIgnoreCase)
        || value.Equals(StringTable.bSu(), StringComparison.OrdinalIgnoreCase)
        || value.Equals(StringTable.HH(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rejects blanks and values with the given prefix, then requires the Cwx pattern to match.
    /// </summary>
    private static bool IsUsableParcelName(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith(StringTable.CwX(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Regex.IsMatch(value, StringTable.Cwx(), RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The tolerance is 10 to the power of minus the configured digits, 3 by default. For example,
    /// "5" gives 1e-5, "-2" clamps to 0 and gives 1, and unparsable text keeps 0.001.
    /// </summary>
    private static double CoordinateTolerance(IReadOnlyDictionary<string, string> profile)
    {
        var digits = 3;
        if (profile.TryGetValue(StringTable.BNz(), out var value)
            && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            digits = Math.Clamp(parsed, 0, 10);
        }

        return Math.Pow(10, -digits);
    }

    /// <summary>
    /// Missing or blank entries return the fallback, and found values are trimmed.
    /// </summary>
    private static string GetProfileValue(IReadOnlyDictionary<string, string> profile, string key, string fallback = "")
    {
        if (!profile.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value.Trim();
    }

    /// <summary>
    /// Lowercasing first matters because ToTitleCase leaves all-uppercase words alone, so "LOT 5
    /// SMITH" becomes "Lot 5 Smith". Casing follows the current culture.
    /// </summary>
    private static string Title(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
    }

    private static bool HasLayer(ScEntity entity, string layer) =>
        entity.LayerName.Equals(layer, StringComparison.OrdinalIgnoreCase);

    private static double LineLength(ScPoint a, ScPoint b) =>
        GeoMath.Distance(a, b);

    /// <summary>
    /// Z is set to 0, so midpoints from segments at different elevations still compare in the
    /// plane.
    /// </summary>
    private static ScPoint Midpoint(LineSegment line) =>
        new((line.Start.PreciseX + line.End.PreciseX) / 2.0, (line.Start.PreciseY + line.End.PreciseY) / 2.0, 0.0);

    /// <summary>
    /// A value pair of endpoints. The default value serves as the empty candidate in
    /// TryGetNearestEdge.
    /// </summary>
    private readonly record struct LineSegment(ScPoint Start, ScPoint End);
}
