/*
 * Converts the application's drawing model into ACadSharp document objects: text styles with
 * resolved font files, entity layer, colour and line type settings, per-entity extended data, and
 * a JSON metadata payload stored in the document's root dictionary. Extended data also travels the
 * other way, from ACadSharp records back into model items. Fonts are resolved by trying an
 * explicit file name first, then a lookup table, bundled shape fonts, and finally the installed
 * fonts. Long strings are split into fixed-size pieces on write, and extended data strings are
 * joined again on read. Text styles, line types and app ids are added to the document's tables
 * only when they are missing.
 */
#pragma warning disable CS0618

using System.Globalization;
using System.Text;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using CadDocument = ACadSharp.CadDocument;

namespace CadImport;

public sealed partial class CadEntityImporter
{
    private static AttachmentPointType ToAttachmentPoint(
        TextAttachmentPoint attachmentPoint)
    {
        // Left, Center and Right have no row of their own, so they map to the bottom row. Any
        // value not listed falls back to TopLeft.
        return attachmentPoint switch
        {
            TextAttachmentPoint.TopLeft => AttachmentPointType.TopLeft,
            TextAttachmentPoint.TopCenter => AttachmentPointType.TopCenter,
            TextAttachmentPoint.TopRight => AttachmentPointType.TopRight,
            TextAttachmentPoint.MiddleLeft => AttachmentPointType.MiddleLeft,
            TextAttachmentPoint.MiddleCenter => AttachmentPointType.MiddleCenter,
            TextAttachmentPoint.MiddleRight => AttachmentPointType.MiddleRight,
            TextAttachmentPoint.BottomLeft => AttachmentPointType.BottomLeft,
            TextAttachmentPoint.BottomCenter => AttachmentPointType.BottomCenter,
            TextAttachmentPoint.BottomRight => AttachmentPointType.BottomRight,
            TextAttachmentPoint.Left => AttachmentPointType.BottomLeft,
            TextAttachmentPoint.Center => AttachmentPointType.BottomCenter,
            TextAttachmentPoint.Right => AttachmentPointType.BottomRight,
            _ => AttachmentPointType.TopLeft,
        };
    }

    private static TextStyle GetOrCreateTextStyle(
        CadDocument document,
        string styleName,
        string fontFamily,
        float glyphHeight,
        float widthScale,
        string? fontStyle = null)
    {
        // A blank style name becomes the default text style. Other names are trimmed so that "
        // Notes " and "Notes" share one table entry.
        string resolvedName = string.IsNullOrWhiteSpace(styleName)
            ? SeltaNoCadConstants.DefaultTextStyle
            : styleName.Trim();

        if (document.TextStyles.TryGetValue(resolvedName, out TextStyle? existing))
        {
            // If a style of that name already uses the wanted font, it is reused unchanged. Its
            // height and width are not updated.
            if (IsFontMatch(existing, fontFamily, fontStyle))
            {
                return existing;
            }

            // A name clash with a different font gives a variant style instead of overwriting the
            // shared one. For example, "Notes" with "Arial Narrow" and "Bold Italic" becomes
            // "Notes__Arial_Narrow__BoldItalic".
            string variantName = resolvedName + "__" + SanitizeStyleName(fontFamily) + GetFontStyleSuffix(fontStyle);
            // A variant made by an earlier call is reused, so repeated text with the same font
            // adds only one style.
            if (document.TextStyles.TryGetValue(variantName, out TextStyle? variant))
            {
                return variant;
            }

            // A width scale of zero or below is replaced by 1, so the style never has a zero or
            // negative width factor.
            TextStyle newVariant = new(variantName)
            {
                LastHeight = glyphHeight,
                Width = widthScale <= 0 ? 1 : widthScale,
            };
            ApplyFontSettings(document, newVariant, null, fontFamily, fontStyle);
            // The value TryAdd returns is what callers receive, so they get the style object the
            // table holds.
            return document.TextStyles.TryAdd(newVariant);
        }

        TextStyle style = new(resolvedName)
        {
            LastHeight = glyphHeight,
            Width = widthScale <= 0 ? 1 : widthScale,
        };
        ApplyFontSettings(document, style, null, fontFamily, fontStyle);
        return document.TextStyles.TryAdd(style);
    }

    private static void ImportTextStyles(
        CadDocument document,
        CadDrawing source)
    {
        // Descriptors with blank names are skipped. A style that is already in the table has its
        // font, height, width and oblique angle overwritten by the descriptor.
        foreach (CadTextStyle descriptor in source.TextStyles.Styles)
        {
            if (string.IsNullOrWhiteSpace(descriptor.Name))
            {
                continue;
            }

            string styleName = descriptor.Name.Trim();
            TextStyle style = document.TextStyles.TryGetValue(styleName, out TextStyle? existing)
                ? existing
                : document.TextStyles.TryAdd(new TextStyle(styleName));
            // The descriptor's own font file name is passed through, so ResolveFontFileName uses
            // it before any lookup by family name.
            ApplyFontSettings(document, style, descriptor.FontFileName, descriptor.FontName, descriptor.FontStyle);
            style.Height = descriptor.Height;
            style.LastHeight = descriptor.Height;
            style.Width = descriptor.WidthFactor <= 0 ? 1 : descriptor.WidthFactor;
            // The model stores the oblique angle in degrees and the style takes radians: 15°
            // becomes about 0.2618.
            style.ObliqueAngle = descriptor.ObliqueAngle * Math.PI / 180.0;
        }
    }

    private static void ApplyFontSettings(
        CadDocument document,
        TextStyle style,
        string? fontFileName,
        string fontFamily,
        string? fontStyle)
    {
        // The style text is tested by substring and case is ignored, so "SemiBold" or "bold
        // italic" also set these flags.
        bool forceBold = fontStyle?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true;
        bool forceItalic = fontStyle?.Contains("Italic", StringComparison.OrdinalIgnoreCase) == true;
        string resolvedFontFileName = ResolveFontFileName(fontFileName, fontFamily, forceBold, forceItalic);
        // The file name is always set, even when the early returns below skip the TrueType flags
        // and extended data.
        style.Filename = resolvedFontFileName;

        // A file ending in the fallback shape-font suffix gets no TrueType flags and no extended
        // data. The method stops here.
        if (resolvedFontFileName.EndsWith(SeltaNoCadConstants.FallbackSHXFont, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        FontFlags flags = FontFlags.Regular;
        if (forceBold)
        {
            flags |= FontFlags.Bold;
        }

        if (forceItalic)
        {
            flags |= FontFlags.Italic;
        }

        style.TrueType = flags;
        // A blank family, or a family that is itself a file name such as "arial.ttf", keeps its
        // TrueType flags but gets no family-name extended data.
        if (string.IsNullOrWhiteSpace(fontFamily) || Path.HasExtension(fontFamily))
        {
            return;
        }

        // Bold sets bit 25 and italic sets bit 24 on top of the starting value. Bold italic sets
        // both bits.
        long flags1071 = 34L;
        if (forceBold)
        {
            flags1071 |= 1L << 25;
        }

        if (forceItalic)
        {
            flags1071 |= 1L << 24;
        }

        AppId appId = GetOrAddAppId(document, SeltaNoCadConstants.AppName);
        // All extended data on the style is cleared, including that of other apps, so a style that
        // is reused or re-imported holds exactly one family and flags pair.
        style.ExtendedData.Clear();
        style.ExtendedData.Add(
            appId,
            [
                new ExtendedDataString(fontFamily.Trim()),
                new ExtendedDataInteger32((int)flags1071),
            ]);
    }

    private static bool IsFontMatch(
        TextStyle style,
        string fontFamily,
        string? fontStyle)
    {
        // With no requested family, any existing style counts as a match, so GetOrCreateTextStyle
        // reuses it as it is.
        if (string.IsNullOrWhiteSpace(fontFamily))
        {
            return true;
        }

        bool forceBold = fontStyle?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true;
        bool forceItalic = fontStyle?.Contains("Italic", StringComparison.OrdinalIgnoreCase) == true;
        // The first test compares the style's file base name with the file name this family and
        // style would resolve to. For example, a stored "arialbd.ttf" matches a request for bold
        // only if the table maps it that way.
        string fileName = GetFileBaseName(style.Filename);
        string expectedFileName = GetFileBaseName(
            ResolveFontFileName(null, fontFamily, forceBold, forceItalic));
        if (fileName.Equals(expectedFileName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        (string familyName, string readStyle) = ResolveFontPair(style);
        // Next, the requested family must equal either the family from ResolveFontPair or the
        // stored file's base name. Case is ignored on both sides.
        if (!familyName.Equals(fontFamily.Trim(), StringComparison.OrdinalIgnoreCase)
            && !fileName.Equals(fontFamily.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // When no style is requested, the style read back must equal the default font style.
        string expectedReadStyle = string.IsNullOrWhiteSpace(fontStyle)
            ? SeltaNoCadConstants.DefaultFontStyle
            : fontStyle.Trim();
        return readStyle.Equals(expectedReadStyle, StringComparison.OrdinalIgnoreCase);
    }

    private static string SanitizeStyleName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return SeltaNoCadConstants.DefaultFontFamily;
        }

        StringBuilder builder = new(value.Length);
        // Each character that is not a letter or digit becomes an underscore, so "Arial Narrow"
        // gives "Arial_Narrow" for use inside a style name.
        foreach (char t in value.Trim())
        {
            builder.Append(char.IsLetterOrDigit(t) ? t : '_');
        }

        return builder.ToString();
    }

    /// <summary>
    /// The suffix uses the same substring test as ApplyFontSettings, so variant names stay
    /// consistent with the flags written on the style.
    /// </summary>
    private static string GetFontStyleSuffix(string? fontStyle)
    {
        bool forceBold = fontStyle?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true;
        bool forceItalic = fontStyle?.Contains("Italic", StringComparison.OrdinalIgnoreCase) == true;
        return (forceBold, forceItalic) switch
        {
            (true, true) => "__BoldItalic",
            (true, false) => "__Bold",
            (false, true) => "__Italic",
            _ => string.Empty,
        };
    }

    private static string ResolveFontFileName(
        string? fontFileName,
        string fontFamily,
        bool forceBold,
        bool forceItalic)
    {
        // An explicit font file name always wins over the family, and it is only trimmed.
        if (!string.IsNullOrWhiteSpace(fontFileName))
        {
            return fontFileName.Trim();
        }

        if (string.IsNullOrWhiteSpace(fontFamily))
        {
            return SeltaNoCadConstants.DefaultFontFileName;
        }

        string normalized = fontFamily.Trim();
        // A family that already looks like a file name with a three-character alphanumeric
        // extension is returned as it is. "romans.shx" passes this test. "font.woff2" does not,
        // because its extension is 6 characters long, so it goes on to the lookups below.
        if (Path.HasExtension(normalized)
            && Path.GetExtension(normalized) is { Length: 4 } extension
            && extension.Skip(1).All(char.IsLetterOrDigit))
        {
            return normalized;
        }

        // The table gives four file names per family. The bold and italic flags pick one, for
        // example the Bold entry when only bold is set.
        if (FontFileTable.TryGetValue(normalized, out (string Regular, string Bold, string Italic, string BoldItalic) mapping))
        {
            return (forceBold, forceItalic) switch
            {
                (true, true) => mapping.BoldItalic,
                (true, false) => mapping.Bold,
                (false, true) => mapping.Italic,
                _ => mapping.Regular,
            };
        }

        // Bundled family names get the fallback shape-font suffix appended. This suffix is what
        // makes ApplyFontSettings stop early.
        if (BundledFontNames.Contains(normalized))
        {
            return normalized + SeltaNoCadConstants.FallbackSHXFont;
        }

        // If no installed font is found, the family name itself becomes the file name.
        return TryFindFontFile(normalized, forceBold, forceItalic, out string fontFile) ?
            fontFile
            : normalized;
    }

    private static bool TryFindFontFile(
        string fontFamily,
        bool forceBold,
        bool forceItalic,
        out string fontFileName)
    {
        fontFileName = string.Empty;
        try
        {
            // The style names passed here ("Bold Italic", "Bold", "Italic" or the default) are the
            // names the font lookup is asked for.
            string styleName = (forceBold, forceItalic) switch
            {
                (true, true) => "Bold Italic",
                (true, false) => "Bold",
                (false, true) => "Italic",
                _ => SeltaNoCadConstants.DefaultFontStyle,
            };
            string? fontPath = FontManager.Shared.GetFontFilePath(fontFamily, styleName);
            if (string.IsNullOrWhiteSpace(fontPath))
            {
                return false;
            }

            // Only the file name is kept. The directory of the installed font is dropped.
            fontFileName = Path.GetFileName(fontPath);
            return fontFileName.Length > 0;
        }
        catch (Exception exception)
            when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void ApplyEntityProperties(
        ACadSharp.Entities.Entity entity,
        ScEntity source,
        CadDocument document,
        IDictionary<string, ACadSharp.Tables.Layer> layersByName)
    {
        // A blank layer name maps to the default layer. A name missing from layersByName leaves
        // the entity's current layer untouched.
        string layerName = string.IsNullOrWhiteSpace(source.LayerName)
            ? SeltaNoCadConstants.DefaultLayer
            : source.LayerName;

        if (layersByName.TryGetValue(layerName, out ACadSharp.Tables.Layer? layer))
        {
            entity.Layer = layer;
        }

        int aciColor = LayerStandards.ColorNameToAci(source.ColorName);
        // Colour number 0 means by block and 256 means by layer. Every other value is clamped into
        // 1–255, so -1 becomes 1 and 300 becomes 255.
        entity.Color = aciColor switch
        {
            0 => Color.ByBlock,
            256 => Color.ByLayer,
            _ => new Color((short)Math.Clamp(aciColor, 1, 255)),
        };

        entity.LineWeight = LineWeightFromValue(source.LineWeight);
        entity.LineTypeScale = source.LineTypeScale;

        // A null line type, whether blank or Continuous, leaves the entity's current line type in
        // place.
        ACadSharp.Tables.LineType? lineType = GetLineType(document, source.LineTypeName);
        if (lineType is not null)
        {
            entity.LineType = lineType;
        }
    }

    private static ACadSharp.Tables.LineType? GetLineType(
        CadDocument document,
        string? lineTypeName)
    {
        if (string.IsNullOrWhiteSpace(lineTypeName))
        {
            return null;
        }

        string normalized = lineTypeName.Trim();
        // Continuous is never added to the table here. Callers treat null as "keep the entity's
        // line type".
        if (normalized.Equals(
            CadDrawing.Continuous,
            StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Line types are shared by name across entities, so the first call creates the entry and
        // later calls reuse it.
        if (document.LineTypes.TryGetValue(normalized, out ACadSharp.Tables.LineType? existing))
        {
            return existing;
        }

        ACadSharp.Tables.LineType lineType = new(normalized);
        // A name without a known pattern still gets a line type entry, but one with no segments.
        if (LineTypePatterns.TryGetValue(normalized, out double[]? segments))
        {
            foreach (double segment in segments)
            {
                lineType.AddSegment(new ACadSharp.Tables.LineType.Segment { Length = segment });
            }
        }

        return document.LineTypes.TryAdd(lineType);
    }

    private static void ImportEntityXData(
        ACadSharp.Entities.Entity entity,
        ScEntity source,
        CadDocument document,
        ExportStatistics result)
    {
        // The set is shared by all blocks of one entity and ignores case, so each app name is
        // written at most once per entity.
        HashSet<string> appNames = new(StringComparer.OrdinalIgnoreCase);

        // The first XData block stays silent when the model is empty.
        ImportXDataBlock(entity, source.XData, document, result, appNames);

        // Foreign blocks come after the model's own block. A foreign block whose app name the
        // model's block already used is dropped.
        foreach (CadXData foreignXData in source.ForeignXData)
        {
            ImportXDataBlock(entity, foreignXData, document, result, appNames);
        }
    }

    private static void ImportXDataBlock(
        ACadSharp.Entities.Entity entity,
        CadXData xData,
        CadDocument document,
        ExportStatistics result,
        HashSet<string> appNames)
    {
        // An empty block returns before its name enters the set, so it does not block a later
        // block with the same app name.
        if (xData.Items.Count == 0)
        {
            return;
        }

        string appName = TrimAppName(xData.ApplicationName);
        if (!appNames.Add(appName))
        {
            return;
        }

        // It must be a cleaned registry name, never payload/JSON text.
        AppId appId = GetOrAddAppId(document, appName);

        List<ExtendedDataRecord> records = [];
        foreach (CadXDataItem item in xData.Items)
        {
            // ASCII strings over 255 characters are split into consecutive string records. A
            // 600-character value gives 255, 255 and 90. ReadXData joins such runs again.
            if (item.Code == (int)DxfCode.ExtendedDataAsciiString
                && item.StringValue is { Length: > 255 } longValue)
            {
                foreach (string chunk in ChunkText(
                    longValue,
                    255))
                {
                    records.Add(new ExtendedDataString(chunk));
                }

                continue;
            }

            // Items whose code is unknown, or whose value does not fit the code, are dropped and
            // counted one by one in SkippedMetadataCount.
            ExtendedDataRecord? record = ToExtendedDataRecord(item);
            if (record is null)
            {
                result.SkippedMetadataCount++;
                continue;
            }

            records.Add(record);
        }

        // If no record survives, nothing is attached and the block is not counted. The app id
        // registered above stays in the document.
        if (records.Count == 0)
        {
            return;
        }

        entity.ExtendedData.Add(appId, records);
        // This counts blocks written, not records.
        result.ExportedXDataCount++;
    }

    private static ExtendedDataRecord? ToExtendedDataRecord(CadXDataItem item)
    {
        // Each case needs the value field that matches its code. A code with a missing or
        // unparsable value falls through to null.
        return item.Code switch
        {
            (int)DxfCode.ExtendedDataAsciiString
                when item.StringValue is not null => new ExtendedDataString(item.StringValue),
            (int)DxfCode.ExtendedDataControlString
                when item.StringValue is not null
                => new ExtendedDataControlString(
                item.StringValue == SeltaNoCadConstants.BooleanTrue),
            (int)DxfCode.ExtendedDataLayerName
                when TryParseHandle(item.StringValue, out ulong handle)
            => new ExtendedDataLayer(handle),
            (int)DxfCode.ExtendedDataBinaryChunk
                when TryParseHexBytes(item.StringValue, out byte[] bytes)
            => new ExtendedDataBinaryChunk(bytes),
            (int)DxfCode.ExtendedDataHandle
                when TryParseHandle(item.StringValue, out ulong handle)
            => new ExtendedDataHandle(handle),
            (int)DxfCode.ExtendedDataXCoordinate when item.PointValue is { } point
            => new ExtendedDataCoordinate(ToXyz(point)),
            (int)DxfCode.ExtendedDataWorldXCoordinate when item.PointValue is { } point
            => new ExtendedDataWorldCoordinate(ToXyz(point)),
            (int)DxfCode.ExtendedDataWorldXDisp when item.PointValue is { } point
            => new ExtendedDataDisplacement(ToXyz(point)),
            (int)DxfCode.ExtendedDataWorldXDir when item.PointValue is { } point
            => new ExtendedDataDirection(ToXyz(point)),
            (int)DxfCode.ExtendedDataReal when item.DoubleValue is { } value
            => new ExtendedDataReal(value),
            (int)DxfCode.ExtendedDataDist when item.DoubleValue is { } value
            => new ExtendedDataDistance(value),
            (int)DxfCode.ExtendedDataScale when item.DoubleValue is { } value
            => new ExtendedDataScale(value),
            (int)DxfCode.ExtendedDataInteger16 when item.IntegerValue is { } value
            => new ExtendedDataInteger16((short)Math.Clamp(value, short.MinValue, short.MaxValue)),
            (int)DxfCode.ExtendedDataInteger32 when item.IntegerValue is { } value
            => new ExtendedDataInteger32(value),
            _ => null,
        };
    }

    private static bool TryParseHexBytes(string? value, out byte[] bytes)
    {
        bytes = [];
        // Blank or odd-length text is rejected before conversion. "0A1" fails here, while "0a1B"
        // gives the bytes 0x0A and 0x1B.
        if (string.IsNullOrWhiteSpace(value) || value.Length % 2 != 0)
        {
            return false;
        }

        try
        {
            bytes = Convert.FromHexString(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static CadXData? ReadXData(
        string applicationName,
        ExtendedData xData,
        ImportStatistics result)
    {
        // Unknown or invalid records are counted and discarded.
        CadXData model = new()
        {
            ApplicationName = TrimAppName(applicationName),
        };
        // This flag is true only while the last item added was an ASCII string of exactly 255
        // characters, the piece size ImportXDataBlock writes.
        bool continuingString = false;
        foreach (ExtendedDataRecord record in xData.Records)
        {
            CadXDataItem? item = FromExtendedDataRecord(record);
            if (item is null)
            {
                // A dropped record breaks any string run, so strings on either side of it are
                // never joined.
                result.XDataSkipped++;
                continuingString = false;
                continue;
            }

            // One logical string may be split across consecutive 1000 records.
            // A full 255-character record followed by another 1000 is a
            // continuation; reconcatenate it into the original item.
            if (item.Code == (int)DxfCode.ExtendedDataAsciiString
                && continuingString
                && model.Items.Count > 0)
            {
                int last = model.Items.Count - 1;
                if (model.Items[last] is
                    { Code: (int)DxfCode.ExtendedDataAsciiString } previous)
                {
                    // Pieces of 255, 255 and 90 characters collapse into one 600-character item.
                    // The flag stays on after each full piece and turns off after the 90-character
                    // one.
                    model.Items[last] = CadXDataItem
                        .FromString(previous.StringValue + item.StringValue);
                    continuingString =
                        (item.StringValue?.Length ?? 0)
                        == 255;
                    continue;
                }
            }

            continuingString = item.Code == (int)DxfCode.ExtendedDataAsciiString
                && (item.StringValue?.Length ?? 0)
                    == 255;
            model.Items.Add(item);
        }

        // A block with no surviving items gives null instead of an empty model.
        return model.Items.Count == 0 ? null : model;
    }

    private static CadXDataItem? FromExtendedDataRecord(ExtendedDataRecord record)
    {
        object? raw = record.RawValue;
        // This is the reverse of ToExtendedDataRecord. The raw value's runtime type picks the
        // case, and a record whose value type does not match gives null.
        return (int)record.Code switch
        {
            (int)DxfCode.ExtendedDataAsciiString when raw is string value
            => CadXDataItem.FromString(value),
            (int)DxfCode.ExtendedDataControlString when raw is bool value
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataControlString,
                    StringValue = value
                        ? SeltaNoCadConstants.BooleanTrue
                        : SeltaNoCadConstants.BooleanFalse,
                },
            (int)DxfCode.ExtendedDataControlString when raw is string value
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataControlString,
                    StringValue = value,
                },
            (int)DxfCode.ExtendedDataLayerName when raw is ulong handle
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataLayerName,
                    StringValue = handle.ToString("X", CultureInfo.InvariantCulture),
                },
            (int)DxfCode.ExtendedDataBinaryChunk when raw is byte[] bytes
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataBinaryChunk,
                    StringValue = Convert.ToHexString(bytes),
                },
            (int)DxfCode.ExtendedDataHandle when raw is ulong handle
                => CadXDataItem.FromHandle(
                    handle.ToString("X", CultureInfo.InvariantCulture)),
            (int)DxfCode.ExtendedDataHandle when raw is string value
            => CadXDataItem.FromHandle(value),
            (int)DxfCode.ExtendedDataXCoordinate when raw is XYZ point
            => CadXDataItem.FromPoint(ToScPoint(point)),
            (int)DxfCode.ExtendedDataWorldXCoordinate when raw is XYZ point
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataWorldXCoordinate,
                    PointValue = ToScPoint(point),
                },
            (int)DxfCode.ExtendedDataWorldXDisp when raw is XYZ point
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataWorldXDisp,
                    PointValue = ToScPoint(point),
                },
            (int)DxfCode.ExtendedDataWorldXDir when raw is XYZ point
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataWorldXDir,
                    PointValue = ToScPoint(point),
                },
            (int)DxfCode.ExtendedDataReal when raw is double value
            => CadXDataItem.FromDouble(value),
            (int)DxfCode.ExtendedDataDist when raw is double value
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataDist,
                    DoubleValue = value,
                },
            (int)DxfCode.ExtendedDataScale when raw is double value
                => new CadXDataItem
                {
                    Code = (int)DxfCode.ExtendedDataScale,
                    DoubleValue = value,
                },
            (int)DxfCode.ExtendedDataInteger16 when raw is short value
            => CadXDataItem.FromInteger(value),
            (int)DxfCode.ExtendedDataInteger16 when raw is int value
            => CadXDataItem.FromInteger(value),
            (int)DxfCode.ExtendedDataInteger32 when raw is int value
            => CadXDataItem.FromLongInteger(value),
            _ => null,
        };
    }

    private static void WriteMetadata(
        CadDocument document,
        IDictionary<string, ACadSharp.Tables.Layer> layersByName,
        CadNodSidecarData? nodSidecarData,
        IReadOnlyList<string>? appRegistryNames,
        Dictionary<string, object>? appMetadata,
        bool skipNodSidecar,
        ExportStatistics result)
    {
        SeltaNoCadMetadataPayload metadata = BuildMetadataPayload(
            nodSidecarData,
            appRegistryNames,
            appMetadata);
        // Nothing is written when the payload has no data.
        if (!metadata.HasData)
        {
            return;
        }

        string json = JsonSerializer.Serialize(
            metadata,
            jsonOptions);

        // The root-dictionary sidecar is tried first unless the caller skips it. When it is
        // skipped or fails, the same JSON goes into a label entity instead.
        if (!skipNodSidecar
            && WriteSidecarXRecords(
            document,
            nodSidecarData,
            json,
            result))
        {
            return;
        }

        AddLabelEntity(document, layersByName, json, result);
    }

    private static bool WriteSidecarXRecords(
        CadDocument document,
        CadNodSidecarData? nodSidecarData,
        string metadataJson,
        ExportStatistics result)
    {
        try
        {
            // The metadata dictionary is marked as a hard owner, and the JSON is stored in one
            // record as code-1 entries of at most 240 characters.
            CadDictionary survey = new(SeltaNoCadConstants.SeltaNoCadMedataDictionaryName)
            {
                HardOwnerFlag = true,
            };
            XRecord metadataRecord = new(SeltaNoCadConstants.SeltaNoCadMedataEntryName);
            foreach (string chunk in ChunkText(
                metadataJson,
                240))
            {
                metadataRecord.CreateEntry(1, chunk);
            }

            survey.Add(
                SeltaNoCadConstants.SeltaNoCadMedataEntryName,
                metadataRecord);
            // Any existing dictionary of this name is replaced, so exporting again does not leave
            // an old payload behind.
            SetRootDictionaryEntry(
                document,
                SeltaNoCadConstants.SeltaNoCadMedataDictionaryName,
                survey);

            // The count starts at 1 for the metadata record. Two extra dictionaries with 3 and 2
            // entries give 6.
            int count = 1;
            if (nodSidecarData is not null)
            {
                foreach ((string dictionaryName, Dictionary<string, object?> values)
                    in nodSidecarData.Dictionaries)
                {
                    // Blank names, empty dictionaries and any dictionary named like the metadata
                    // dictionary are skipped. The last rule keeps the payload written above from
                    // being replaced.
                    if (string.IsNullOrWhiteSpace(dictionaryName)
                        || dictionaryName.Equals(
                            SeltaNoCadConstants.SeltaNoCadMedataDictionaryName,
                            StringComparison.OrdinalIgnoreCase)
                        || values.Count == 0)
                    {
                        continue;
                    }

                    CadDictionary dictionary = new(dictionaryName)
                    {
                        HardOwnerFlag = true,
                    };
                    foreach ((string entryName, object? value) in values)
                    {
                        if (string.IsNullOrWhiteSpace(entryName))
                        {
                            continue;
                        }

                        XRecord record = new(entryName);
                        // Each entry value is turned into text and split into 240-character
                        // pieces. An empty value still gives one empty entry, because of how
                        // ChunkText handles empty text.
                        foreach (string chunk in ChunkText(
                            ToMetadataString(value),
                            240))
                        {
                            record.CreateEntry(1, chunk);
                        }

                        dictionary.Add(entryName, record);
                        count++;
                    }

                    SetRootDictionaryEntry(document, dictionaryName, dictionary);
                }
            }

            // Opaque entries are applied after the named dictionaries, while the same sidecar data
            // is still at hand.
            ApplyOpaqueEntries(document, nodSidecarData, result);
            result.ExportedNodXRecordCount = count;
            return true;
        }
        catch
        {
            result.SkippedMetadataCount++;
            return false;
        }
    }

    private static void SetRootDictionaryEntry(
        CadDocument document,
        string dictionaryName,
        CadDictionary dictionary)
    {
        // The old entry is removed first, so Add does not meet an existing key.
        if (document.RootDictionary.ContainsKey(dictionaryName))
        {
            document.RootDictionary.Remove(dictionaryName);
        }

        document.RootDictionary.Add(
            dictionaryName,
            dictionary);
    }

    private static string ToMetadataString(object? value)
    {
        return value switch
        {
            null => string.Empty,
            string text => text,
            bool boolean => boolean
                ? SeltaNoCadMetadataPayload.BooleanTrue
                : SeltaNoCadMetadataPayload.BooleanFalse,
            JsonElement { ValueKind: not JsonValueKind.String } element
                => element.GetRawText(),
            JsonElement element => element.GetString() ?? string.Empty,
            IFormattable formattable
                => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// Splits text into consecutive pieces of at most chunkLength characters; empty text gives
    /// one empty piece so the record still holds an entry.
    /// </summary>
    private static IEnumerable<string> ChunkText(string text, int chunkLength)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield return string.Empty;
            yield break;
        }

        // A 500-character text in 240-character pieces gives 240, 240 and 20. The last piece is
        // shortened by Math.Min.
        for (int start = 0; start < text.Length; start += chunkLength)
        {
            yield return text.Substring(start, Math.Min(chunkLength, text.Length - start));
        }
    }
}
