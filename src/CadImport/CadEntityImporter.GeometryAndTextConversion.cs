/*
 * Turns imported drawing entities (lightweight and 2D polylines, arcs, circles, single-line text
 * and MText) into the application's own Sc shapes, carrying over the caller's layer style.
 * Geometry is taken into world coordinates through ObjectToWorldPoint and ObjectToWorldAngle with
 * each entity's normal, and numbers are narrowed with ClampToFloat. For text, ResolveFontPair
 * reads the font from the style's ACAD extended data, then falls back to the style file name and
 * TrueType flags. MText markup is removed by StripMTextFormatting, and the box width is estimated
 * from the remaining characters. The block-reference methods only write diagnostics into
 * ImportStatistics and do not create geometry.
 */
using System.Globalization;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.IO;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    /// <summary>
    /// Vertex positions, bulges and end widths come from three separate passes over the same
    /// Vertices collection, so the three lists line up by index. Bulge i therefore belongs to the
    /// segment that starts at vertex i.
    /// </summary>
    private static ScPolyline? ConvertLwPolyline(LwPolyline entity, LayerStyleKey layer)
    {
        var converter = new LwVertexPointConverter { Polyline = entity };
        var vertices = entity.Vertices.Select(converter.ConvertVertex).ToList();
        var bulges = entity.Vertices.Select(vertex => (float)vertex.Bulge).ToList();
        var endWidths = entity.Vertices.Select(vertex => (float)vertex.EndWidth).ToList();
        return new ScPolyline(
            vertices,
            layer.LayerName,
            layer.ColorName,
            layer.LineTypeName,
            layer.LineWeight,
            entity.IsClosed,
            ClampToFloat(entity.ConstantWidth),
            endWidths,
            bulges);
    }

    /// <summary>
    /// Works like ConvertLwPolyline, but a Polyline2D has a start and an end width instead of one
    /// constant width. The larger of the two becomes the constant width, so 0.5 and 1.2 give 1.2.
    /// </summary>
    private static ScPolyline? ConvertPolyline2D(Polyline2D entity, LayerStyleKey layer)
    {
        var converter = new Vertex2DPointConverter { Polyline = entity };
        var vertices = entity.Vertices.Select(converter.ConvertVertex2D).ToList();
        var bulges = entity.Vertices.Select(vertex => (float)vertex.Bulge).ToList();
        var endWidths = entity.Vertices.Select(vertex => (float)vertex.EndWidth).ToList();
        return new ScPolyline(
            vertices,
            layer.LayerName,
            layer.ColorName,
            layer.LineTypeName,
            layer.LineWeight,
            entity.IsClosed,
            ClampToFloat(Math.Max(entity.StartWidth, entity.EndWidth)),
            endWidths,
            bulges);
    }

    /// <summary>
    /// The arc is stored as a start angle plus a positive sweep, not as start and end angles.
    /// </summary>
    private static ScArc? ConvertArc(Arc entity, LayerStyleKey layer)
    {
        double startAngle = ObjectToWorldAngle(entity.StartAngle, entity.Normal);
        double endAngle = ObjectToWorldAngle(entity.EndAngle, entity.Normal);

        // Adding 360 until the sweep is positive keeps it in (0, 360]. For example, start 350 and
        // end 10 give -340, which becomes 20. Equal start and end angles give 360, a full circle.
        var delta = endAngle - startAngle;
        while (delta <= 0)
            delta += 360d;

        return new ScArc(
            ObjectToWorldPoint(entity.Center, entity.Normal),
            ClampToFloat(entity.Radius),
            ClampToFloat(startAngle),
            ClampToFloat(delta),
            layer.LayerName,
            layer.ColorName,
            layer.LineTypeName,
            layer.LineWeight);
    }

    /// <summary>
    /// The centre goes through the same normal-based world mapping as arcs; the radius is only
    /// clamped.
    /// </summary>
    private static ScCircle? ConvertCircle(Circle entity, LayerStyleKey layer)
    {
        return new ScCircle(
            ObjectToWorldPoint(entity.Center, entity.Normal),
            ClampToFloat(entity.Radius),
            layer.LayerName,
            layer.ColorName,
            layer.LineTypeName,
            layer.LineWeight);
    }

    /// <summary>
    /// Resolves the font name and style of a text style from its TrueType extended data,
    /// falling back to the style's font file name.
    /// </summary>
    private static (string FontName, string FontStyle) ResolveFontPair(ACadSharp.Tables.TextStyle? style)
    {
        // With no style at all there is nothing to read, so Arial Regular is returned straight
        // away.
        if (style is null)
            return ("Arial", "Regular");

        // ── Primary: ACadSharp TextStyle table-object ExtendedData ────────────
        // GetExtendedDataByName() returns Dictionary<string, ExtendedData> where
        // key = AppId name. XData on a STYLE table object uses the ACAD AppId.
        string ttfname = ReadStyleExtendedData(style, out long flags);

        // ── Fallback: font file name of the style ───
        if (string.IsNullOrWhiteSpace(ttfname))
            ttfname = GetFileBaseName(style.Filename);

        // Last resort when neither the extended data nor the style file name gives a usable name.
        if (string.IsNullOrWhiteSpace(ttfname))
            ttfname = "Arial";

        // If no flags were found in the extended data, use the style's TrueType value
        if (flags == 0)
        {
            // The TrueType value may not be convertible to a number. In that case the flags stay 0
            // and the style becomes Regular instead of the import failing.
            try 
            { 
                flags = Convert.ToInt64(style.TrueType, System.Globalization.CultureInfo.InvariantCulture); 
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) 
            { 
                flags = 0; 
            }
        }

        // Both bits are tested on the same flags value. For example, 0x03000000 sets both and
        // gives "Bold Italic", while 0 gives "Regular".
        bool isBold   = (flags & 0x02000000L) != 0; // font weight bit
        bool isItalic = (flags & 0x01000000L) != 0; // italic bit

        string style_ = isBold && isItalic ? "Bold Italic"
                      : isBold             ? "Bold"
                      : isItalic           ? "Italic"
                      :                      "Regular";

        return (ttfname, style_);
    }

    /// <summary>
    /// Reads the TrueType typeface and flags from the style's ACAD extended data:
    ///   string 1000 = typeface
    ///   long   1071 = TrueType flags (bit 0x01000000 = italic, 0x02000000 = bold)
    /// </summary>
    private static string ReadStyleExtendedData(ACadSharp.Tables.TextStyle style, out long flags)
    {
        // Zero here means no flags were found, and ResolveFontPair then looks at the style's
        // TrueType value.
        flags = 0;
        string typeface = string.Empty;

        try
        {
            // GetExtendedDataByName() → Dictionary<string, ExtendedData>
            // Key = AppId name (e.g. "ACAD"), Value = ExtendedData with Records list
            foreach (var appEntry in style.ExtendedData.GetExtendedDataByName())
            {
                // Only records under the ACAD application name are read; extended data from any
                // other application is skipped.
                if (!appEntry.Key.Equals("ACAD", StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var record in appEntry.Value.Records)
                {
                    // Read the code as int — XDataCode enum values equal the raw
                    // DXF group codes, so casting gives us the numeric code directly.
                    int code = (int)record.Code;
                    object raw = record.RawValue;

                    // The first non-blank 1000 string becomes the typeface; later 1000 records are
                    // ignored because the typeface is no longer blank.
                    if (code == 1000 && raw is string s && string.IsNullOrWhiteSpace(typeface))
                    {
                        typeface = s.Trim();
                    }
                    else if (code == 1071 && flags == 0)
                    {
                        // RawValue for 1071 may arrive as int, long, short, or uint
                        // depending on which DXF reader path populated it.
                        flags = raw switch
                        {
                            int    i => i,
                            long   l => l,
                            short  sh => sh,
                            uint   u  => u,
                            _         => flags
                        };
                    }
                }
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or NotSupportedException)
        {
            // If reading the extended data throws, only the typeface is cleared. Flags that were
            // already read are kept.
            typeface = string.Empty;
        }

        return typeface;
    }

    /// <summary>
    /// Reduces a font file path to its bare name: " fonts/romans.shx " is trimmed and becomes
    /// "romans". Blank input gives an empty string, which makes the caller fall back to Arial.
    /// </summary>
    private static string GetFileBaseName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;
        return Path.GetFileNameWithoutExtension(fileName.Trim());
    }

    /// <summary>
    /// Single-line text is placed at its alignment-dependent anchor, not always at the insert
    /// point.
    /// </summary>
    private static ScDText? ConvertText(TextEntity entity, LayerStyleKey layer, ImportStatistics? diagnostics = null)
    {
        var anchor    = GetTextAnchorPoint(entity, diagnostics);
        var rotation  = ObjectToWorldAngle(entity.Rotation, entity.Normal);
        var (fontName, fontStyle) = ResolveFontPair(entity.Style);

        var result = new ScDText(
            ObjectToWorldPoint(anchor, entity.Normal),
            ReplaceSpecialCharacters(entity.Value ?? string.Empty),
            ClampToFloat(entity.Height),
            layer.LayerName, layer.ColorName, layer.LineTypeName, layer.LineWeight);

        result.SetRotationDegrees(rotation);
        result.SetTextProperties(
            entity.Style?.Name ?? "STANDARD",
            fontName,
            fontStyle,
            ClampToFloat(entity.WidthFactor <= 0 ? 1d : entity.WidthFactor),
            ClampToFloat(entity.ObliqueAngle * 180d / Math.PI),
            (entity.Mirror & TextMirrorFlag.UpsideDown) != 0,
            (entity.Mirror & TextMirrorFlag.Backward) != 0,
            ToHorizontalJustification(entity.HorizontalAlignment),
            ToVerticalJustification(entity.VerticalAlignment),
            ToAttachmentPoint(entity.HorizontalAlignment, entity.VerticalAlignment));
        return result;
    }

    /// <summary>
    /// MText keeps only its plain text, with markup removed. The text height defaults to 2.5 when
    /// the entity's height is zero or negative.
    /// </summary>
    private static ScMText? ConvertMText(MText entity, LayerStyleKey layer, ImportStatistics? diagnostics = null)
    {
        var rotation   = ObjectToWorldAngle(entity.Rotation, entity.Normal);
        var textHeight = ClampToFloat(entity.Height <= 0 ? 2.5 : entity.Height);
        // Value holds the markup string. PlainText is used only when Value is null or empty.
        var raw           = string.IsNullOrEmpty(entity.Value) ? (entity.PlainText ?? string.Empty) : entity.Value;
        var plainText     = StripMTextFormatting(raw);
        // The width factor comes from the text style, not the entity; a missing or non-positive
        // style width gives 1.
        var widthFactor   = ClampToFloat(entity.Style?.Width > 0 ? entity.Style.Width : 1d);
        var renderWidth   = MeasureMTextWidth(entity, plainText, textHeight, widthFactor);
        var (fontName, fontStyle) = ResolveFontPair(entity.Style);

        var result = new ScMText(
            ObjectToWorldPoint(entity.InsertPoint, entity.Normal),
            plainText,
            textHeight,
            renderWidth,
            layer.LayerName, layer.ColorName, layer.LineTypeName, layer.LineWeight);
        result.SetRotationDegrees(rotation);
        result.SetStyleAndFonts(
            entity.Style?.Name ?? "STANDARD",
            fontName,
            fontStyle);
        result.SetWidthFactor(widthFactor);
        result.SetAttachmentPoint(ToAttachmentPointFromType(entity.AttachmentPoint));

        // A paragraph format is added only when the line spacing is positive, and only as
        // paragraph 0, taking its alignment from the attachment point.
        if (entity.LineSpacing > 0)
        {
            result.SetParagraphFormat(0,
                new CadMTextParagraphFormat
                {
                    ParagraphIndex    = 0,
                    Alignment         = ToHorizontalJustificationFromType(entity.AttachmentPoint),
                    LineSpacingFactor = ClampToFloat(entity.LineSpacing),
                });
        }

        return result;
    }

    /// <summary>
    /// Picks the rendered box width from the entity's reported widths and an estimate based on the
    /// characters. The rectangle width takes priority over the horizontal width.
    /// </summary>
    private static float MeasureMTextWidth(MText entity, string value, float height, float widthFactor)
    {
        // For any positive height this is 80 times the height, for example 200 for a height of
        // 2.5.
        var mTextMinimum = Math.Max(height * 80d, height);
        var estimate     = EstimateTextBounds(value, height, widthFactor);
        var reported     = entity.RectangleWidth > 0 ? entity.RectangleWidth
                         : entity.HorizontalWidth > 0 ? entity.HorizontalWidth
                         : 0;
        // A reported width more than four times the height is trusted as it is. With height 2.5, a
        // reported 20 is returned unchanged.
        if (reported > height * 4) return ClampToFloat(reported);
        if (reported <= 0) reported = mTextMinimum;
        // A small reported width, such as 5 at height 2.5, is raised to at least the estimate. A
        // width at or below the height, or a missing one, becomes the 80-height minimum, unless
        // the estimate is even larger.
        return ClampToFloat(Math.Max(reported > height ? reported : mTextMinimum, estimate));
    }

    /// <summary>
    /// Estimates the width as the length of the longest word or longest line, times height, times
    /// width factor, times 0.95. The result is never less than twice the height.
    /// </summary>
    private static double EstimateTextBounds(string value, float height, float widthFactor)
    {
        if (string.IsNullOrWhiteSpace(value))
            return height;

        var normalized         = NormalizeNewlines(value);
        var lines              = normalized.Split('\n');
        var words              = normalized.Split([' ', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Despite the variable name, this is the length of the longest word. With no words at all,
        // the trimmed text length is used instead.
        var averageWordLength  = words.Length == 0 ? normalized.Trim().Length : words.Max(x => x.Length);
        var longestLineLength  = lines.Length == 0 ? 0 : lines.Max(x => x.Length);
        var legibleLength      = Math.Max(Math.Max(averageWordLength, longestLineLength), 1);
        // "AB CDE\nFGHIJKL" at height 2, width factor 1: the longest line has 7 characters, giving
        // 7 × 2 × 1 × 0.95 = 13.3. The floor of 0.01 keeps a zero width factor from collapsing the
        // estimate to 0.
        var estimated          = legibleLength * height * Math.Max(widthFactor, 0.01f) * 0.95;

        return Math.Max(estimated, height * 2);
    }

    /// <summary>
    /// Walks the MText string one character at a time. Each backslash code is either turned into
    /// plain text or skipped together with its argument; braces that only group text are dropped.
    /// </summary>
    private static string StripMTextFormatting(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var result = new System.Text.StringBuilder(value.Length);

        for (int i = 0; i < value.Length; i++)
        {
            char current = value[i];

            if (current is '{' or '}')
                continue;

            if (current != '\\')
            {
                result.Append(current);
                continue;
            }

            // A backslash at the very end has no code after it, so it is copied literally.
            if (i + 1 >= value.Length)
            {
                // Trailing backslash — keep it.
                result.Append(current);
                continue;
            }

            // The pre-increment uses up the code character, so the loop's own increment moves past
            // it.
            char code = value[++i];
            switch (code)
            {
                case 'P':
                case 'p':
                    result.Append('\n');
                    break;
                case '~':
                    result.Append(' ');
                    break;
                case '\\':
                case '{':
                case '}':
                    result.Append(code);
                    break;
                // Stacked text such as "\S1#2;" becomes "1/2". Both '#' and '^' separators are
                // shown as a slash.
                case 'S':
                case 's':
                    string payload = ReadFormatArgument(value, ref i);
                    result.Append(payload.Replace('#', '/').Replace('^', '/'));
                    break;
                // These codes carry an argument ending in ';' (font, height, colour and so on).
                // The argument is read and thrown away, so only the text that follows remains.
                case 'A':
                case 'C':
                case 'F':
                case 'H':
                case 'Q':
                case 'T':
                case 'W':
                case 'a':
                case 'c':
                case 'f':
                case 'h':
                case 'q':
                case 't':
                case 'w':
                    ReadFormatArgument(value, ref i);
                    break;
                // These codes have no argument, so dropping the code character alone is enough.
                case 'K':
                case 'k':
                case 'L':
                case 'l':
                case 'O':
                case 'o':
                    break;
                // Any other escaped character is kept without its backslash.
                default:
                    result.Append(code);
                    break;
            }
        }

        // Also strip any bare % control-character codes (%%P, %%C, …) that may
        // have survived inside the already-decoded output.
        return ReplaceSpecialCharacters(result.ToString()).Replace("%%", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// On entry the index points at the code letter. The argument runs from the next character up
    /// to the first ';'. The index is left on the ';' so the caller's loop continues after it. For
    /// "\H2.5;abc" this returns "2.5" and the text resumes at 'a'.
    /// </summary>
    private static string ReadFormatArgument(string value, ref int index)
    {
        var start = index + 1;
        var end   = value.IndexOf(';', start);
        // With no closing ';', the rest of the string is the argument and the index moves to the
        // last character, which ends the caller's loop.
        if (end < 0)
        {
            index = value.Length - 1;
            return value[start..];
        }

        index = end;
        return value[start..end];
    }

    /// <summary>
    /// The codes are matched case-insensitively, so "%%D" and "%%d" both become the degree sign.
    /// Other % codes pass through unchanged.
    /// </summary>
    private static string ReplaceSpecialCharacters(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Replace AutoCAD % control codes with their display characters.
        return value
            .Replace("%%d",   "°", StringComparison.OrdinalIgnoreCase)   // degree
            .Replace("%%p",   "±", StringComparison.OrdinalIgnoreCase)   // plus/minus
            .Replace("%%c",   "⌀", StringComparison.OrdinalIgnoreCase);  // diameter
    }

    /// <summary>
    /// Only used for length estimates: "%%d" counts as one character, and carriage returns split
    /// lines the same way line feeds do.
    /// </summary>
    private static string NormalizeNewlines(string value)
    {
        return value
            .Replace("%%d", "X", StringComparison.OrdinalIgnoreCase)
            .Replace('\r', '\n');
    }

    /// <summary>
    /// Text with both alignment values at zero uses the insert point. Any other alignment uses the
    /// alignment point.
    /// </summary>
    private static CSMath.XYZ GetTextAnchorPoint(TextEntity entity, ImportStatistics? diagnostics = null)
    {
        bool hasHAlign = entity.HorizontalAlignment != 0;
        bool hasVAlign = entity.VerticalAlignment != 0;
        if (!hasHAlign && !hasVAlign)
            return entity.InsertPoint;
        // Some DXF files write a zero AlignmentPoint for aligned texts;
        // in that case prefer the originally entered insert point.
        if (IsZeroVector(entity.AlignmentPoint) && !IsZeroVector(entity.InsertPoint))
            return entity.InsertPoint;

        return entity.AlignmentPoint;
    }

    /// <summary>
    /// Produces diagnostics only. The summary line is written for every reference whether or not
    /// the block passes ShouldExportBlock, and the detailed lines only for blocks that pass.
    /// </summary>
    private static void ExportBlockReference(ScBlockReference reference, BlockInsertTransform transform, ImportStatistics diagnostics)
    {
        if (!ShouldExportBlock(reference))
        {
            LogBlockReferenceSummary(reference, transform, diagnostics);
            return;
        }

        LogBlockReferenceSummary(reference, transform, diagnostics);

        // Counts the definition entities by type name in sorted order, for example "ScPolyline:2,
        // ScText:1".
        var entityKinds = string.Join(", ", reference.Definition.Entities
            .GroupBy(x => x.GetType().Name)
            .OrderBy(x => x.Key)
            .Select(x => $"{x.Key}:{x.Count()}"));

        diagnostics.AddCalloutDiagnostic(string.Create(CultureInfo.InvariantCulture,
            $"Block text detail | Block='{reference.BlockName}' | BlockInsert=({reference.InsertionPoint.PreciseX}, {reference.InsertionPoint.PreciseY}) | Scale={reference.ScaleX}, {reference.ScaleY} | Rotation={reference.RotationDegrees} | DefinitionEntities=[{entityKinds}] | ResolvedAttributes={reference.Attributes.Count}"));

        foreach (var polyline in reference.Definition.Entities.OfType<ScPolyline>())
        {
            // Lists the indexes of segments whose bulge is not practically zero, that is, the
            // curved segments.
            var bulges = string.Join(", ", polyline.Bulges
                .Select((value, index) => new { value, index })
                .Where(x => Math.Abs(x.value) > 0.000001f)
                .Select(x => x.index.ToString()));

            // Only an open polyline with at least two vertices reports its first and last vertex;
            // otherwise the field is left empty.
            var lineSegment = !polyline.IsClosed && polyline.Vertices.Count >= 2
                ? $"{FormatPoint(polyline.Vertices[0])} -> {FormatPoint(polyline.Vertices[^1])}"
                : string.Empty;

            diagnostics.AddCalloutDiagnostic(string.Create(CultureInfo.InvariantCulture,
                $"Block polyline detail | Block='{reference.BlockName}' | Closed={polyline.IsClosed} | Vertices={polyline.Vertices.Count} | Bulges=[{bulges}] | ClosingLineSegment={lineSegment}"));
        }

        foreach (var leader in reference.Definition.Entities.OfType<ScLeader>())
        {
            diagnostics.AddCalloutDiagnostic(string.Create(CultureInfo.InvariantCulture,
                $"Block leader detail | Block='{reference.BlockName}' | Start={FormatPoint(leader.Start)} -> Transformed={FormatPoint(transform.ToWorld(leader.Start))} | End={FormatPoint(leader.End)} -> Transformed={FormatPoint(transform.ToWorld(leader.End))}"));
        }

        foreach (var text in reference.Definition.Entities.OfType<ScText>())
        {
            // Text insertion points are stored in block-local coordinates; the insert transform
            // maps them into world space for comparison.
            var transformed = transform.ToWorld(text.InsertionPoint);
            diagnostics.AddCalloutDiagnostic(string.Create(CultureInfo.InvariantCulture,
                $"Block text title detail | Block='{reference.BlockName}' | Text='{ShortenLabel(text.TextString)}' | Layer='{text.LayerName}' | Original={FormatPoint(text.InsertionPoint)} -> Transformed={FormatPoint(transformed)} | Height={text.Height} | Rotation={text.RotationDegrees} | WidthFactor={text.WidthFactor}"));
        }
    }

    /// <summary>
    /// The flag on the statistics object limits this summary to one message per import run, however
    /// many block references are processed.
    /// </summary>
    private static void LogBlockReferenceSummary(ScBlockReference reference, BlockInsertTransform transform, ImportStatistics diagnostics)
    {
        if (diagnostics.BlockReferenceDiagnosticLogged)
            return;

        diagnostics.BlockReferenceDiagnosticLogged = true;

        // Only the first text entity of the definition is described. An MText width is reported
        // when that text is an ScMText, and 0 otherwise.
        var text = reference.Definition.Entities.OfType<ScText>().FirstOrDefault();
        var textDetail = text is null
            ? "BlockText=<none>"
            : string.Create(CultureInfo.InvariantCulture,
                $"BlockTextRaw='{ShortenLabel(text.TextString)}' | BlockTextLocal={FormatPoint(text.InsertionPoint)} -> Transformed={FormatPoint(transform.ToWorld(text.InsertionPoint))} | Height={text.Height} | WidthFactor={text.WidthFactor} | BlockTextMTextWidth={(text as ScMText)?.Width ?? 0f}");

        diagnostics.Messages.Add(string.Create(CultureInfo.InvariantCulture,
            $"Block reference detail | Block='{reference.BlockName}' | Insert={FormatPoint(reference.InsertionPoint)} | Scale={reference.ScaleX}, {reference.ScaleY} | Rotation={reference.RotationDegrees} | Entities={reference.Definition.Entities.Count}, {textDetail}"));
    }

    /// <summary>
    /// Names containing TICKMARK always pass. Otherwise the block must be on a title-block layer or
    /// contain text, and must also contain text or a polyline.
    /// </summary>
    private static bool ShouldExportBlock(ScBlockReference reference)
    {
        if (reference.BlockName.Contains("TICKMARK", StringComparison.OrdinalIgnoreCase))
            return true;

        // Containing text already makes this true, so a block that holds text passes on any layer.
        // A block with only polylines passes only on one of the three title-block layers.
        bool isTextLayer = IsTitleBlockLayer(reference.LayerName)
            || reference.Definition.Entities.Any(e => e is ScText);

        bool containsText = reference.Definition.Entities.OfType<ScText>().Any();
        bool containsPolyline = reference.Definition.Entities.OfType<ScPolyline>().Any();

        return isTextLayer && (containsText || containsPolyline);
    }

    /// <summary>
    /// Compares against the three title-block layer names, ignoring case.
    /// </summary>
    private static bool IsTitleBlockLayer(string layerName)
        => layerName.Equals(DxfLayerNames.Text, StringComparison.OrdinalIgnoreCase)
           || layerName.Equals(DxfLayerNames.Tb, StringComparison.OrdinalIgnoreCase)
           || layerName.Equals(DxfLayerNames.Title, StringComparison.OrdinalIgnoreCase);
}
