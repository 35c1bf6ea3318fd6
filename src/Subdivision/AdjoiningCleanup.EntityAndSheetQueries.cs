/*
 * Static helpers that copy one drawing's document state into another and query entities by layer
 * name, extended data and geometry. Layer tests are case-insensitive matches against string-table
 * values; label text comes from code-1000 extended-data items, and only when the application name
 * matches bLc(). Sheet and cluster helpers turn numbered polylines into regions and pick the
 * containing or nearest one for a point. Scale and offset distances come from text heights or
 * sidecar values, and BuildOffsetPolyline uses such a distance to shift a closed outline edge by
 * edge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Subdivision
{
public sealed partial class AdjoiningCleanup
{
    /// <summary>
    /// Loads the given entities into ab along with cloned layers, block definitions, current
    /// settings, units, grid, snap and viewport values taken from aa, then marks ab dirty.
    /// </summary>
    private static void WriteDrawing(CadDrawing aa, CadDrawing ab, IReadOnlyList<ScEntity> ac)
    {
        List<CadLayer> ad = aa.Layers.Layers.Select(CloneLayer).ToList();
        List<ScBlockDefinition> ae = aa.BlockDefinitions.Select(aae => aae.Clone()).ToList();
        // If the source has no layers, one default layer flagged current is passed instead, so the
        // target never receives an empty layer list.
        ab.LoadDocumentState(ac, ad.Count == 0 ? new List<CadLayer>(1) { new CadLayer(StringTable.n(), StringTable.CHW(), StringTable.bHv(), 0f) { IsCurrent = true } } : ad, aa.CurrentLayerName, aa.CurrentColorName, aa.CurrentLineTypeName, aa.CurrentLineWeight, aa.DefaultLineWeight, aa.LineWeightDisplayEnabled, aa.DrawingUnits.Clone(), CloneGridSettings(aa.GridSettings), CloneOsnapSettings(aa.OsnapSettings), aa.Viewport.ZoomScale, aa.Viewport.PanX, aa.Viewport.PanY, ae);
        // Text styles are replaced only when the source has some; otherwise the target keeps its
        // own styles.
        if (aa.TextStyles.Styles.Count > 0)
        {
            TextStyleTable ar = ab.TextStyles;
            var styles = new List<CadTextStyle>();
            styles.AddRange(aa.TextStyles.Styles.Select(aae => aae.Clone()));
            ar.ReplaceStyles(styles, aa.TextStyles.CurrentStyleName);
        }
        ab.MarkDirty();
    }
    private static bool IsExcludedEntity(ScEntity aa, bool ab, bool ac)
    {
// An entity is excluded if it sits on a reserved layer, on the main or secondary layer when the
// matching flag is set, or on any layer whose name parses as a prefixed number.
return ReservedLayerNames.Contains(aa.LayerName) || (ab && IsMainLayerName(aa.LayerName)) || (ac && IsSecondaryLayerName(aa.LayerName)) || TryParsePrefixedNumber(aa.LayerName, out _);
    }
    private static bool IsSurveyMarkerBlock(ScBlockReference aa)
    {
        if (!aa.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase)) return false;
        // Only the first code-1000 item is checked; if there is none, ab is null and the block is
        // not treated as a marker.
        string? ab = aa.XData.Items.FirstOrDefault(aae => aae.Code == 1000)?.StringValue;
return ab != null&&(ab.Equals(StringTable.CachedString12873(), StringComparison.OrdinalIgnoreCase)||ab.Equals(StringTable.CachedString12874(), StringComparison.OrdinalIgnoreCase));
    }
    private static bool IsMainLayerName(string aa) => aa.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase);
    private static bool IsSecondaryLayerName(string aa) => aa.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Passes if any code-1000 item has non-blank text, while HasSectionNumber below looks only at
    /// the first item. A first item of "  " fails here unless a later item has text, but passes
    /// HasSectionNumber.
    /// </summary>
    private static bool HasSectionLabel(ScEntity aa) => (aa is ScLine || aa is ScPolyline) && IsSectionLayer(aa.LayerName) && !string.IsNullOrWhiteSpace(GetTrimmedXDataText(aa));
    private static bool HasSectionNumber(ScEntity aa) => (aa is ScLine || aa is ScPolyline) && IsSectionLayer(aa.LayerName) && !string.IsNullOrEmpty(GetXDataText(aa));
    /// <summary>
    /// Matches when the layer name contains any of four fragments, as a substring.
    /// </summary>
    private static bool IsSectionLayer(string aa) =>
        aa.Contains(StringTable.CgR(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.CachedString12875(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.CachedString12876(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.auS(), StringComparison.OrdinalIgnoreCase);
    
    private static bool IsSheetLayer(string aa) =>
        aa.Contains(StringTable.bre(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.ChF(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.brF(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.CachedString12877(), StringComparison.OrdinalIgnoreCase);
    private static string GetTrimmedXDataText(ScEntity aa)
    {
        if(!string.Equals(aa.XData.ApplicationName, StringTable.bLc(), StringComparison.OrdinalIgnoreCase)) return string.Empty;
        // Skips blank code-1000 items and returns the first non-blank one, trimmed.
        foreach(var item in aa.XData.Items) if(item.Code==1000 && !string.IsNullOrWhiteSpace(item.StringValue)) return item.StringValue.Trim();
        return string.Empty;
    }    
    private static string GetXDataText(ScEntity aa)
    {
        if(!string.Equals(aa.XData.ApplicationName, StringTable.bLc(), StringComparison.OrdinalIgnoreCase)) return string.Empty;
        // Returns the first code-1000 item exactly as stored, even if it is blank or padded.
        foreach(var item in aa.XData.Items) if(item.Code==1000) return item.StringValue ?? string.Empty;
        return string.Empty;
    }    
    
    /// <summary>
    /// Entities are first filtered on the raw first item, then compared on the trimmed text with a
    /// case-sensitive ordinal match.
    /// </summary>
    private static List<ScEntity> FindEntitiesByLabel(CadDrawing aa, string ab) => aa.Entities.Where(HasSectionNumber).Where(aae => GetTrimmedXDataText(aae).Equals(ab, StringComparison.Ordinal)).ToList();
    private static bool HasCoincidentLabel(CadDrawing aa, ScEntity ab) {
        string code = GetXDataText(ab); if (string.IsNullOrEmpty(code) || !TryGetEndpoints(ab, out ScPoint st1, out ScPoint en1)) return false;
        // Another line or polyline matches only if its raw code is the same and its start and end
        // each lie within 0.01 of ours in the same order; a reversed copy does not count.
        foreach (var other in aa.Entities.Where(aae => aae is ScLine || aae is ScPolyline).Where(aae => aae != ab)) if (GetXDataText(other).Equals(code, StringComparison.Ordinal) && TryGetEndpoints(other, out ScPoint st2, out ScPoint en2) && ScPoint.PreciseDistance(st1, st2) < 0.01 && ScPoint.PreciseDistance(en1, en2) < 0.01) return true;
        return false;
    }
    private static bool TryGetEndpoints(ScEntity aa, out ScPoint ab, out ScPoint ac)
    {
        if (aa is ScLine ad) { ab = ad.Start; ac = ad.End; return true; }
        // A polyline with fewer than two vertices gives origin points and false.
        if (aa is ScPolyline ae && ae.Vertices?.Count >= 2) { ab = ae.Vertices[0]; ac = ae.Vertices[^1]; return true; }
        ab = ac = new ScPoint(0, 0, 0); return false;
    }
    private static bool TouchesLinkedEntity(ScEntity aa, CadDrawing ab) {
        IReadOnlyList<ScPoint> pt = GetVertices(aa); if (pt.Count == 0) return false;
        // True when any vertex lies within 0.01 of any vertex of a line or polyline on a section
        // layer; each candidate costs the product of the two vertex counts.
        foreach (ScEntity o in ab.Entities.Where(IsLinearOnSectionLayer)) { IReadOnlyList<ScPoint> ptj = GetVertices(o); if (pt.Any(pi => ptj.Any(pj => ScPoint.PreciseDistance(pi, pj) < 0.01))) return true; }
        return false;
}
    private static bool IsLinearOnSectionLayer(ScEntity aa) => (aa is ScLine || aa is ScPolyline) && IsSectionLayer(aa.LayerName);
    private static IReadOnlyList<ScPoint> GetVertices(ScEntity aa)
    {
        if (aa is ScLine ab) return new[] { ab.Start, ab.End };
        if (aa is ScPolyline ac) return ac.Vertices;
        return Array.Empty<ScPoint>();
    }
    /// <summary>
    /// Plain average of the vertices, not an area centroid, so a repeated vertex counts twice; no
    /// vertices gives the origin.
    /// </summary>
    private static ScPoint GetCentroid(ScPolyline aa) => aa.Vertices.Count == 0 ? new ScPoint(0, 0, 0) : new ScPoint(aa.Vertices.Average(aae => aae.PreciseX), aa.Vertices.Average(aae => aae.PreciseY), aa.Vertices.Average(aae => aae.PreciseZ));
    /// <summary>
    /// Sheet polylines whose number reads as zero or less are dropped; the rest are ordered by
    /// ascending sheet number.
    /// </summary>
    private static IEnumerable<SheetBoundary> GetSheetSections(CadDrawing aa) => aa.Entities.OfType<ScPolyline>().Where(aae => IsSheetLayer(aae.LayerName)).Select(aae => new SheetBoundary(ReadSheetNumberFromXData(aae), aae)).Where(aae => aae.SheetNumber > 0).OrderBy(aae => aae.SheetNumber);
    private static Dictionary<string, int> BuildSheetLookup(CadDrawing aa, IReadOnlyList<SheetBoundary> ab, int ac) {
        Dictionary<string, int> ad = new(StringComparer.Ordinal);
        // For each sheet other than ac, the outline is the first polyline in the drawing carrying
        // that number. Each labelled polyline on a viewport layer inside it maps its trimmed label
        // to the sheet, so a label found in several sheets ends with the last one in list order.
        foreach (SheetBoundary ae in ab) if (ae.SheetNumber != ac && aa.Entities.OfType<ScPolyline>().Any(af => ReadSheetNumberFromXData(af) == ae.SheetNumber)) { ScPolyline? ag = aa.Entities.OfType<ScPolyline>().FirstOrDefault(ah => ReadSheetNumberFromXData(ah) == ae.SheetNumber); if (ag == null) continue; foreach (ScPolyline ai in aa.Entities.OfType<ScPolyline>().Where(HasSectionLabel).Where(ak => IsViewportLayer(ak.LayerName) && IsInsideClosedPolyline(ak, ag))) { string aj = GetTrimmedXDataText(ai); if (!string.IsNullOrWhiteSpace(aj)) ad[aj] = ae.SheetNumber; } }
        return ad;
    }
    /// <summary>
    /// Same fragments as IsSectionLayer except the auS() fragment.
    /// </summary>
    private static bool IsViewportLayer(string aa) =>
        aa.Contains(StringTable.CgR(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.CachedString12875(), StringComparison.OrdinalIgnoreCase) ||
        aa.Contains(StringTable.CachedString12876(), StringComparison.OrdinalIgnoreCase);
    private static List<ClusterLocation> CollectClusterPoints(CadDrawing aa) {
        var ab = new List<ClusterLocation>();
        // Each polyline on a prefixed-number layer adds one point, so a cluster can have several
        // locations.
        foreach (ScPolyline ad in aa.Entities.OfType<ScPolyline>()) {
            if (TryParsePrefixedNumber(ad.LayerName, out int ae)) {
                ab.Add(new ClusterLocation(ae, GetCentroid(ad)));
            }
        }
        return ab;
    }
    /// <summary>
    /// Skips cluster ac and non-positive numbers; returns -1 when nothing qualifies, and on equal
    /// distances the first location found wins.
    /// </summary>
    private static int FindNearestClusterNumber(ScPoint aa, IReadOnlyList<ClusterLocation> ab, int ac) {
        int ad = -1; double ae = double.MaxValue;
        foreach (ClusterLocation ag in ab) {
            if (ag.ClusterNumber > 0 && ag.ClusterNumber != ac) {
                double ah = ScPoint.PreciseDistance(aa, ag.Location);
                if (ah < ae) { ae = ah; ad = ag.ClusterNumber; }
            }
        }
        return ad;
    }
    private static int FindNearestClusterNumber(ScPoint aa, IReadOnlyList<SheetBoundary> ab, int ac)
    {
        // A sheet whose outline contains the point wins first, in list order; otherwise the sheet
        // with the nearest vertex average is taken, or -1.
        foreach (SheetBoundary ad in ab) if (ad.SheetNumber != ac && IsPointInPolygon(aa, ad.SectionGuide.Vertices)) return ad.SheetNumber;
        int ae = -1; double af = double.MaxValue;
        foreach (SheetBoundary ag in ab) { if (ag.SheetNumber == ac) continue; ScPoint ah = GetAveragePoint(ag.SectionGuide.Vertices); double ai = ScPoint.PreciseDistance(aa, ah); if (ai < af) { af = ai; ae = ag.SheetNumber; } }
        return ae;
    }
    private static ScPoint GetEntityCenter(ScEntity aa)
    {
        if (aa is ScLine ab) return new ScPoint((ab.Start.PreciseX + ab.End.PreciseX) / 2, (ab.Start.PreciseY + ab.End.PreciseY) / 2, (ab.Start.PreciseZ + ab.End.PreciseZ) / 2);
        if (aa is ScPolyline ac) return GetCentroid(ac);
        return GetAnchorPoint(aa);
    }
    private static double ComputeDrawingScale(CadDrawing aa, CadNodSidecarData ab) {
        // Heights of texts that look like sheet numbers, sorted so the middle element can be
        // taken.
        List<double> ac = aa.Entities.OfType<ScText>().Where(aae => IsSheetNumberText(aae.Text)).Select(aae => (double)aae.Height).OrderBy(aae => aae).ToList();
        // Upper median: heights 2, 3, 5, 8 give index 2, which is 5.
        if (ac.Count > 0) return ac[ac.Count / 2];
        // The second key falls back to btB() (default 2) only when it is missing or not positive,
        // because the parser returns its default of 0 in that case.
        double ad = ParseDoubleOrDefault(LookupSidecarValue(ab, new[] { StringTable.cp() }), 1000); double ae = ParseDoubleOrDefault(LookupSidecarValue(ab, new[] { StringTable.CachedString12878() }), 0); if (ae <= 0) ae = ParseDoubleOrDefault(LookupSidecarValue(ab, new[] { StringTable.btB() }), 2);
        // Scale 500 with 2.5 gives 500 × 2.5 / 1000 = 1.25, never below 0.001.
        return Math.Max(ad * ae / 1000d, 0.001);
    }
    /// <summary>
    /// Accepts up to five characters that parse as an integer, sign included, or 2–3 characters of
    /// digits followed by one letter: "12" and "12a" pass, "123a" does not.
    /// </summary>
    private static bool IsSheetNumberText(string aa) { if (string.IsNullOrWhiteSpace(aa)) return false; string ab = aa.Trim(); if (ab.Length > 5) return false; if (int.TryParse(ab, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) return true; if (ab.Length is >= 2 and <= 3 && int.TryParse(ab[..^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _) && char.IsLetter(ab[^1])) return true; return false; }
    /// <summary>
    /// Half of scale × size / 1000, times 1.5: defaults 1000 and 2 give 1 × 1.5 = 1.5, with a floor
    /// of 1e-6.
    /// </summary>
    private static double ComputeOffsetDistance(CadNodSidecarData aa) { double ab = ParseDoubleOrDefault(LookupSidecarValue(aa, new[] { StringTable.cp() }), 1000); double ac = ParseDoubleOrDefault(LookupSidecarValue(aa, new[] { StringTable.bSD() }), 2); double ad = ab * ac / 1000 / 2; return Math.Max(1.5 * ad, 1e-6); }
    /// <summary>
    /// Zero, negative, infinite or unparsable text all yield the default.
    /// </summary>
    private static double ParseDoubleOrDefault(string aa, double ab) => double.TryParse(aa, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double ac) && double.IsFinite(ac) && ac > 0 ? ac : ab;
    private static ScPolyline? BuildOffsetPolyline(ScPolyline aa, double ab, string ac) {
        var ad = RemoveDuplicatePoints(aa.Vertices);
        if (ad.Count < 3) return null;
        // The sign of the area picks which side the normals face, so both windings are shifted to
        // the same side.
        bool ae = ComputeArea(ad) > 0;
        var af = new List<SegmentWithNormal>();
        for (int ag = 0; ag < ad.Count; ag++) {
            ScPoint ah = ad[ag];
            ScPoint ai = ad[(ag + 1) % ad.Count];
            double aj = ai.PreciseX - ah.PreciseX;
            double ak = ai.PreciseY - ah.PreciseY;
            double al = Math.Sqrt(aj * aj + ak * ak);
            // Edges shorter than 1e-6 give no offset segment.
            if (al <= 1e-6) continue;
            // The normal (dy, -dx)/length is used for positive area and (-dy, dx)/length
            // otherwise.
            double am = ae ? ak / al : -ak / al;
            double an = ae ? -aj / al : aj / al;
            ScPoint ao = new ScPoint(ah.PreciseX + am * ab, ah.PreciseY + an * ab, ah.PreciseZ);
            ScPoint ap = new ScPoint(ai.PreciseX + am * ab, ai.PreciseY + an * ab, ai.PreciseZ);
            af.Add(new SegmentWithNormal(ao, ap, am, an));
        }
        if (af.Count < 3) return null;
        var ar = new List<ScPoint>();
        for (int ag = 0; ag < af.Count; ag++) {
            SegmentWithNormal ah = af[(ag - 1 + af.Count) % af.Count];
            SegmentWithNormal ai = af[ag];
            ScPoint aj = ad[ag % ad.Count];
            // Each corner is the intersection of the previous and current offset edges, kept only
            // if finite and within max(20d, d + 1) of the source vertex (30 for d = 1.5);
            // otherwise OffsetPoint computes it, which covers parallel or very sharp edges.
            ScPoint ak = TryIntersectLines(ah.Start, ah.End, ai.Start, ai.End, out ScPoint al) && IsFinitePoint(al) && ScPoint.PreciseDistance(aj, al) <= Math.Max(ab * 20, ab + 1) ? al : OffsetPoint(aj, ah, ai, ab);
            // Consecutive corners closer than 1e-6 are merged.
            if (ar.Count == 0 || ScPoint.PreciseDistance(ar[^1], ak) > 1e-6) ar.Add(ak);
        }
        // Returns null below three corners; otherwise a closed polyline on layer ac.
        return ar.Count < 3 ? null : new ScPolyline(ar, ac, StringTable.bHV(), StringTable.bHv(), -1f, true, 0f);
    }
}
}
