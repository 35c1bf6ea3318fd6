/*
 * Turns one drawing entity into a list of report lines. BuildReport picks a per-kind appender from
 * the entity's runtime type, and each appender begins with AppendCommon's title, layer and handle
 * lines before adding geometry. Lengths, points, areas and angles go through one CadValueFormatter
 * built from the units settings, while scales and counts use invariant-culture text. Area and
 * perimeter lines for circles, hatches and regions appear only when the EntityMeasurer's
 * TryMeasure succeeds. The builder holds no state between calls beyond its two readonly
 * collaborators.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using CadImport;
using CloudSync2;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;

namespace Core;

public sealed class EntityReportBuilder
{
    /// <summary>
    /// Shared by every length, point, area and angle line, and fixed at construction, so all lines
    /// in a report use the same units.
    /// </summary>
    private readonly CadValueFormatter _lengthFormatter;
    /// <summary>
    /// Supplies polyline length, polygon area, TryMeasure results and the wipeout sum; only the
    /// third constructor lets a caller supply a different instance.
    /// </summary>
    private readonly EntityMeasurer _entityInquiryService;

    /// <summary>
    /// Chains to default units settings and a new measurer.
    /// </summary>
    public EntityReportBuilder()
        : this(new GalriNor.App.CAD.Models.CadDrawingUnitsSettings())
    {
    }

    public EntityReportBuilder(
        GalriNor.App.CAD.Models.CadDrawingUnitsSettings unitsSettings)
        : this(unitsSettings, new EntityMeasurer())
    {
    }

    public EntityReportBuilder(
        GalriNor.App.CAD.Models.CadDrawingUnitsSettings unitsSettings,
        EntityMeasurer entityInquiryService)
    {
        _lengthFormatter = new CadValueFormatter(unitsSettings);
        // Stored as given, so a null measurer would throw only when a polyline, circle, hatch,
        // region or wipeout is reported.
        _entityInquiryService = entityInquiryService;
    }

    /// <summary>
    /// Returns a new list on each call. ScMText is passed where an ScText is expected, so its case
    /// must stay ahead of the ScText case; otherwise it would match there and lose its width line.
    /// </summary>
    public IReadOnlyList<string> BuildReport(ScEntity entity)
    {
        var lines = new List<string>();

        switch (entity)
        {
            case ScLine line:
                AppendLine(lines, line);
                break;
            case ScPolyline polyline:
                AppendPolyline(lines, polyline);
                break;
            case ScCircle circle:
                AppendCircle(lines, circle);
                break;
            case ScArc arc:
                AppendArc(lines, arc);
                break;
            case ScMText mtext:
                AppendText(lines, StringTable.auQ(), mtext);
                lines.Add(StringTable.cRj() + FormatLength(mtext.Width));
                break;
            case ScText text:
                AppendText(lines, StringTable.auP(), text);
                break;
            case ScBlockReference blockReference:
                AppendBlockReference(lines, blockReference);
                break;
            // Point entities report their position and style name, then the size followed by one
            // of two labels chosen by IsScreenRelative.
            case ScPointEntity point:
                AppendCommon(lines, StringTable.auE(), point);
                AppendPoint(lines, StringTable.cRK(), point.Position);
                lines.Add(StringTable.cRk() + point.DisplaySettings.StyleName);
                lines.Add(
                    StringTable.cRL() + FormatLength(point.DisplaySettings.Size) + StringTable.bDQ() +
                    (point.DisplaySettings.IsScreenRelative ? StringTable.cRM() : StringTable.cRl()));
                break;
            case ScHatch hatch:
                AppendCommon(lines, StringTable.auG(), hatch);
                lines.Add(StringTable.cRm() + hatch.PatternName);
                lines.Add(StringTable.cRN() + hatch.BoundaryVertices.Count.ToString(CultureInfo.InvariantCulture));
                // The second out value is discarded. When measuring fails, the area and perimeter
                // lines are left out, but the title, layer, handle and count lines are still
                // reported.
                if (_entityInquiryService.TryMeasure(hatch, out var hatchArea, out _))
                {
                    lines.Add(StringTable.CDb() + FormatArea(hatchArea.Area));
                    lines.Add(StringTable.cRn() + FormatLength(hatchArea.Perimeter));
                }
                break;
            case ScRegion region:
                AppendCommon(lines, StringTable.auk(), region);
                lines.Add(StringTable.cRO() + region.Vertices.Count.ToString(CultureInfo.InvariantCulture));
                if (_entityInquiryService.TryMeasure(region, out var regionArea, out _))
                {
                    lines.Add(StringTable.CDb() + FormatArea(regionArea.Area));
                    lines.Add(StringTable.cRn() + FormatLength(regionArea.Perimeter));
                }
                break;
            case ScWipeout wipeout:
                AppendCommon(lines, StringTable.cRo(), wipeout);
                lines.Add(StringTable.cRN() + wipeout.BoundaryVertices.Count.ToString(CultureInfo.InvariantCulture));
                lines.Add(StringTable.cRn() + FormatLength(_entityInquiryService.ShoelaceSum(wipeout.BoundaryVertices, true)));
                break;
            // Any other entity kind gets only the common lines, titled with a name derived from
            // its CLR type.
            default:
                AppendCommon(lines, GetEntityKindName(entity), entity);
                break;
        }

        return lines;
    }

    private void AppendLine(List<string> lines, ScLine line)
    {
        AppendCommon(lines, StringTable.aUZ(), line);
        AppendPoint(lines, StringTable.cRP(), line.Start);
        AppendPoint(lines, StringTable.cRp(), line.End);

        // The deltas run from Start to End, so swapping the endpoints flips their signs and turns
        // the angle by 180 degrees.
        var deltaX = line.End.PreciseX - line.Start.PreciseX;
        var deltaY = line.End.PreciseY - line.Start.PreciseY;
        var deltaZ = line.End.PreciseZ - line.Start.PreciseZ;
        var length = DistanceBetween(line.Start, line.End);
        // The angle uses only X and Y, counter-clockwise from +X, and is brought into [0, 360).
        // For example, Start (0,0) and End (0,-1) give an Atan2 result of -90, which is reported
        // as 270. The length, by contrast, includes Z.
        var angle = NormalizeAngle(Math.Atan2(deltaY, deltaX) * 180.0 / Math.PI);

        lines.Add(StringTable.cRQ() + FormatLength(length) + StringTable.cRq() + FormatAngle(angle));
        lines.Add(
            StringTable.cRR() + FormatLength(deltaX) +
            StringTable.cRr() + FormatLength(deltaY) +
            StringTable.cRS() + FormatLength(deltaZ));
    }

    private void AppendPolyline(List<string> lines, ScPolyline polyline)
    {
        AppendCommon(lines, GetPolylineKindName(polyline), polyline);
        lines.Add((polyline.IsClosed ? StringTable.cfP() : StringTable.Ts()));
        lines.Add(StringTable.cRs() + FormatLength(polyline.ConstantWidth));

        // Perimeter and area are computed once and reused in both summary lines below.
        var perimeter = _entityInquiryService.PolylineLength(polyline);
        var area = _entityInquiryService.PolygonArea(polyline);
        lines.Add(StringTable.cRT() + FormatArea(area) + StringTable.cRt() + FormatLength(perimeter));

        if (polyline.IsClosed)
        {
            lines.Add(StringTable.cRU() + FormatArea(area) + StringTable.bkN() + FormatLength(perimeter));
        }
        else
        {
            lines.Add(StringTable.cRU() + FormatArea(area) + StringTable.bkN() + FormatLength(perimeter));
        }

        // Each vertex yields two lines: one through AppendPoint and one numbered from 1, so the
        // first vertex is labeled 1.
        for (var i = 0; i < polyline.Vertices.Count; i++)
        {
            var vertex = polyline.Vertices[i];
            AppendPoint(lines, StringTable.cRu(), vertex);
            lines.Add(
                StringTable.cRV() + (i + 1) +
                StringTable.iR() + _lengthFormatter.FormatPoint(vertex));
        }
    }

    private void AppendCircle(List<string> lines, ScCircle circle)
    {
        AppendCommon(lines, StringTable.auA(), circle);
        AppendPoint(lines, StringTable.cRv(), circle.Center);
        lines.Add(StringTable.cRW() + FormatLength(circle.Radius));
        // The diameter is derived as twice the radius. Circumference and area appear only if
        // TryMeasure succeeds.
        lines.Add(StringTable.cRw() + FormatLength(circle.Radius * 2.0));

        if (_entityInquiryService.TryMeasure(circle, out var area, out _))
        {
            lines.Add(StringTable.cRX() + FormatLength(area.Perimeter));
            lines.Add(StringTable.cRx() + FormatArea(area.Area));
        }
    }

    private void AppendArc(List<string> lines, ScArc arc)
    {
        AppendCommon(lines, StringTable.auc(), arc);
        AppendPoint(lines, StringTable.cRv(), arc.Center);
        lines.Add(StringTable.cRW() + FormatLength(arc.Radius));
        lines.Add(StringTable.cRY() + FormatAngle(NormalizeAngle(arc.StartAngleDegrees)));
        // The end angle is the start plus the sweep, normalized; start 300 with sweep 90 gives
        // 390, which is reported as 30. The sweep on the next line is shown unnormalized and keeps
        // its sign.
        lines.Add(StringTable.cRy() + FormatAngle(NormalizeAngle(arc.StartAngleDegrees + arc.SweepAngleDegrees)));
        lines.Add(StringTable.cRZ() + FormatAngle(arc.SweepAngleDegrees));
        // The arc length uses the absolute sweep in radians times the radius, so a negative sweep
        // still gives a positive length. For example, a sweep of -90 with radius 2 gives pi, about
        // 3.1416.
        lines.Add(StringTable.cRz() + FormatLength(Math.Abs(arc.SweepAngleDegrees) * Math.PI / 180.0 * arc.Radius));
    }

    /// <summary>
    /// Serves both plain and multiline text. The caller supplies only the title, so every other
    /// line is the same for both kinds.
    /// </summary>
    private void AppendText(List<string> lines, string title, ScText text)
    {
        AppendCommon(lines, title, text);
        lines.Add(StringTable.crA() + text.StyleName + StringTable.BBK());
        lines.Add(StringTable.cra());
        lines.Add(StringTable.crB() + text.FontName);
        // The insertion-point label starts with the justification label from GetJustifiedText.
        AppendPoint(lines, GetJustifiedText(text) + StringTable.crb(), text.InsertionPoint);
        lines.Add(StringTable.crC() + FormatLength(text.Height));
        lines.Add(StringTable.crc() + FormatText(text.Text));
        lines.Add(StringTable.crD() + FormatAngle(text.RotationDegrees));
        lines.Add(StringTable.crd() + FormatScale(text.WidthFactor));
        lines.Add(StringTable.crE() + FormatAngle(text.ObliqueAngle));
        lines.Add(StringTable.cre() + FormatMirror(text.IsBackwards, text.IsUpsideDown));
    }

    private void AppendBlockReference(List<string> lines, ScBlockReference blockReference)
    {
        AppendCommon(lines, StringTable.crF(), blockReference);
        lines.Add(StringTable.crf() + blockReference.BlockName + StringTable.BBK());
        AppendPoint(lines, StringTable.cRK(), blockReference.InsertionPoint);
        lines.Add(StringTable.crG() + FormatScale(blockReference.ScaleX));
        lines.Add(StringTable.crg() + FormatScale(blockReference.ScaleY));
        lines.Add(StringTable.crH() + FormatAngle(blockReference.RotationDegrees));
        lines.Add(StringTable.crh());
        // Uniform scale is judged on magnitudes within 1e-6, so a mirrored pair such as X = -2 and
        // Y = 2 counts as uniform.
        lines.Add(StringTable.crI() + FormatYesNo(Math.Abs(Math.Abs(blockReference.ScaleX) - Math.Abs(blockReference.ScaleY)) <= 1e-6));
        lines.Add(StringTable.cri() + FormatYesNo(blockReference.Definition.AllowExplode));

        // When no attributes come back for the true argument, the report ends after the block's
        // own lines and no transform is created.
        var visibleAttributes = blockReference.CopyEffectiveAttributes(true);
        if (visibleAttributes.Count == 0)
        {
            return;
        }

        var transform = blockReference.CreateTransform();
        foreach (var attribute in visibleAttributes)
        {
            // A blank line separates each attribute's group of lines from whatever precedes it.
            lines.Add(string.Empty);
            AppendBlockAttributeReference(lines, blockReference, attribute, transform);
        }
    }

    /// <summary>
    /// Position, height and rotation are reported in drawing space by mapping the attribute's
    /// stored values through the block's transform. The tag, value, style and width factor are
    /// copied unchanged.
    /// </summary>
    private void AppendBlockAttributeReference(
        List<string> lines,
        ScBlockReference blockReference,
        ScBlockAttributeReference attribute,
        AffineTransform transform)
    {
        lines.Add(StringTable.crJ() + attribute.LayerName + StringTable.BBK());
        lines.Add(StringTable.crj() + blockReference.EnsureHandle() + StringTable.Bbe() + attribute.Tag);
        lines.Add(StringTable.crA() + attribute.StyleName + StringTable.BBK());
        AppendPoint(lines, GetJustifiedText(attribute) + StringTable.crb(), transform.TransformPoint(attribute.Position));
        // The scale factor is requested at the attribute rotation plus 90 degrees, perpendicular
        // to the text baseline rather than along it.
        lines.Add(StringTable.crC() + FormatLength(attribute.Height * transform.TransformScale(attribute.RotationDegrees + 90.0)));
        lines.Add(StringTable.crK() + FormatText(attribute.Value));
        lines.Add(StringTable.crk() + attribute.Tag);
        lines.Add(StringTable.crD() + FormatAngle(transform.TransformAngle(attribute.RotationDegrees)));
        lines.Add(StringTable.crd() + FormatScale(attribute.WidthFactor));
        // The oblique angle is always reported as zero for attributes.
        lines.Add(StringTable.crE() + FormatAngle(0.0));
        lines.Add(StringTable.crL());
        lines.Add(StringTable.cre() + FormatMirror(attribute.IsBackwards, attribute.IsUpsideDown));
    }

    /// <summary>
    /// The title and the second line's label are padded to 16 characters, so the first two lines
    /// line up in a fixed-width column.
    /// </summary>
    private static void AppendCommon(List<string> lines, string title, ScEntity entity)
    {
        lines.Add(title.PadRight(16) + StringTable.crl() + entity.LayerName + StringTable.BBK());
        lines.Add(StringTable.Bqh().PadRight(16) + StringTable.crM());
        lines.Add(StringTable.crm() + entity.EnsureHandle());
    }

    private void AppendPoint(List<string> lines, string label, ScPoint point)
    {
        lines.Add(label + StringTable.bDQ() + _lengthFormatter.FormatPoint(point));
    }

    private string FormatLength(double value)
    {
        return _lengthFormatter.FormatLength(value);
    }

    private string FormatArea(double value)
    {
        return _lengthFormatter.FormatMeasurement(value);
    }

    private string FormatAngle(double value)
    {
        return _lengthFormatter.FormatAngle(value);
    }

    /// <summary>
    /// Rounds to six decimals, midpoint away from zero, in invariant culture. For example,
    /// 1.23456789 prints as 1.234568 and 2.0 prints as 2 in every locale.
    /// </summary>
    private static string FormatScale(double value)
    {
        return Math.Round(value, 6, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The first name is used only when every vertex has an absolute Z of at most 1e-9. An empty
    /// vertex list also gets that name, because Any is then false.
    /// </summary>
    private static string GetPolylineKindName(ScPolyline polyline)
    {
        if (!polyline.Vertices.Any(vertex => Math.Abs(vertex.PreciseZ) > 1e-9))
        {
            return StringTable.crN();
        }

        return StringTable.crn();
    }

    /// <summary>
    /// Center and Middle share one label and Right has its own; every other justification value
    /// falls back to the default label.
    /// </summary>
    private static string GetJustifiedText(ScText text)
    {
        return text.HorizontalJustification switch
        {
            global::GalriNor.App.CAD.Enums.TextHorizontalJustification.Center => StringTable.crO(),
            global::GalriNor.App.CAD.Enums.TextHorizontalJustification.Middle => StringTable.crO(),
            global::GalriNor.App.CAD.Enums.TextHorizontalJustification.Right => StringTable.Cwq(),
            _ => StringTable.Cwp()
        };
    }

    /// <summary>
    /// Same mapping as the ScText overload, applied to attribute references.
    /// </summary>
    private static string GetJustifiedText(ScBlockAttributeReference text)
    {
        return text.HorizontalJustification switch
        {
            global::GalriNor.App.CAD.Enums.TextHorizontalJustification.Center => StringTable.crO(),
            global::GalriNor.App.CAD.Enums.TextHorizontalJustification.Middle => StringTable.crO(),
            global::GalriNor.App.CAD.Enums.TextHorizontalJustification.Right => StringTable.Cwq(),
            _ => StringTable.Cwp()
        };
    }

    /// <summary>
    /// Returns a single label when neither flag is set. Otherwise it joins the label of each set
    /// flag, X first, with the separator; nulls are dropped first, so a single flag leaves no stray
    /// separator.
    /// </summary>
    private static string FormatMirror(bool mirrorX, bool mirrorY)
    {
        if (!(mirrorX | mirrorY))
        {
            return StringTable.cro();
        }

        return string.Join(
            StringTable.bDQ(),
            new[]
            {
                mirrorX ? StringTable.crP() : null,
                mirrorY ? StringTable.crp() : null
            }.Where(static x => x != null));
    }

    /// <summary>
    /// Applies three ordinal replacements in order, each with the same replacement string. A null
    /// text throws at the first Replace call.
    /// </summary>
    private static string FormatText(string text)
    {
        return text
            .Replace(StringTable.bTe(), StringTable.bMP(), StringComparison.Ordinal)
            .Replace(StringTable.bjk(), StringTable.bMP(), StringComparison.Ordinal)
            .Replace(StringTable.bMp(), StringTable.bMP(), StringComparison.Ordinal);
    }

    private static string FormatYesNo(bool value)
    {
        return value ? StringTable.cGL() : StringTable.bST();
    }

    /// <summary>
    /// A type name starting with the StringTable.btN() prefix has its first two characters dropped
    /// before upper-casing; any other name is only upper-cased.
    /// </summary>
    private static string GetEntityKindName(ScEntity entity)
    {
        var name = entity.GetType().Name;
        if (!name.StartsWith(StringTable.btN(), StringComparison.Ordinal))
        {
            return name.ToUpperInvariant();
        }

        return name.Substring(2, name.Length - 2).ToUpperInvariant();
    }

    private static double NormalizeAngle(double degrees)
    {
        // C#'s % keeps the sign of the dividend, so a negative remainder is shifted up by 360: -90
        // gives 270, and 725 gives 5.
        var value = degrees % 360.0;
        return value < 0.0 ? value + 360.0 : value;
    }

    /// <summary>
    /// Full 3D Euclidean distance; for example, (0,0,0) to (3,4,12) gives 13.
    /// </summary>
    private static double DistanceBetween(ScPoint start, ScPoint end)
    {
        var deltaX = end.PreciseX - start.PreciseX;
        var deltaY = end.PreciseY - start.PreciseY;
        var deltaZ = end.PreciseZ - start.PreciseZ;
        return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY) + (deltaZ * deltaZ));
    }
}
