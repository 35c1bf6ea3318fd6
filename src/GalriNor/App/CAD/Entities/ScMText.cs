/*
 * Lays out multi-line, word-wrapped text inside a fixed wrap width and exposes it to the base text
 * entity for drawing, bounds and grips. The text string is split into paragraphs, each paragraph
 * is greedily wrapped by measured glyph width, and the lines are placed using per-paragraph
 * alignment, indents and line spacing. Paragraph formats are kept as private clones sorted by
 * paragraph index, and any paragraph without one falls back to the entity's horizontal
 * justification with a spacing factor of 1.5. After a width, format or scale change,
 * GetFirstBaselineStart is called.
 */
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using System.Collections.Generic;
using System.Linq;

namespace GalriNor.App.CAD.Entities;

public sealed class ScMText : ScText
{
    /// <summary>
    /// Kept sorted by ParagraphIndex with at most one entry per index when filled through
    /// SetParagraphFormat; each entry is a clone, so callers' objects are never shared.
    /// </summary>
    private readonly List<CadMTextParagraphFormat> _paragraphFormats = new();
    private float _width;

    public ScMText(
        ScPoint insertionPoint,
        string textString,
        float textHeight,
        float width,
        string layerName,
        string colorName,
        string lineTypeName,
        float lineWeight,
        CadTextStyle? textStyle = null)
        : base(
            insertionPoint,
            textString,
            textHeight,
            layerName,
            colorName,
            lineTypeName,
            lineWeight,
            textStyle)
    {
        // Zero, negative or non-finite widths become 0.001, so the wrapping and centering
        // arithmetic always gets a positive width.
        Width = NormalizeWidth(width);
        SetAttachmentPoint(TextAttachmentPoint.TopLeft);
    }

    public float Width
    {
        get
        {
            return _width;
        }
        private set
        {
            _width = value;
        }
    }

    public IReadOnlyList<CadMTextParagraphFormat> ParagraphFormats => _paragraphFormats;

    /// <summary>
    /// Spacing of paragraph 0, or 1.5 when it has no stored format.
    /// </summary>
    public float PrimaryLineSpacingFactor => GetParagraphFormat(0).LineSpacingFactor;

    /// <summary>
    /// This sets the wrap width.
    /// </summary>
    public void SetWidth(float width)
    {
        Width = NormalizeWidth(width);
        GetFirstBaselineStart();
    }

    /// <summary>
    /// Clamps a negative index to 0 and replaces a nonpositive spacing factor with 1.5, then
    /// updates the entry for that index in place or adds one.
    /// </summary>
    public void SetParagraphFormat(int paragraphIndex, CadMTextParagraphFormat format)
    {
        var index = System.Math.Max(0, paragraphIndex);
        var normalized = format.Clone();
        normalized.ParagraphIndex = index;
        normalized.LineSpacingFactor = normalized.LineSpacingFactor <= 0
            ? 1.5f
            : normalized.LineSpacingFactor;

        var existingIndex = _paragraphFormats.FindIndex(item => item.ParagraphIndex == index);
        if (existingIndex >= 0)
        {
            _paragraphFormats[existingIndex] = normalized;
        }
        else
        {
            _paragraphFormats.Add(normalized);
        }

        // Re-sorting keeps the list ordered after an Add; paragraph 0 also drives the entity's own
        // horizontal justification, while the vertical one is kept.
        _paragraphFormats.Sort((left, right) => left.ParagraphIndex.CompareTo(right.ParagraphIndex));
        if (index == 0)
        {
            SetJustification(normalized.Alignment, VerticalJustification);
        }
        else
        {
            GetFirstBaselineStart();
        }
    }

    /// <summary>
    /// Replaces every format at once, normalizing each as SetParagraphFormat does; null clears the
    /// list so all paragraphs use defaults. Duplicate indices are not merged here, and
    /// GetParagraphFormat then uses the first one after sorting.
    /// </summary>
    public void SetParagraphFormats(IEnumerable<CadMTextParagraphFormat>? formats)
    {
        _paragraphFormats.Clear();
        if (formats is not null)
        {
            foreach (var item in formats)
            {
                var normalized = item.Clone();
                normalized.ParagraphIndex = System.Math.Max(0, normalized.ParagraphIndex);
                normalized.LineSpacingFactor = normalized.LineSpacingFactor <= 0
                    ? 1.5f
                    : normalized.LineSpacingFactor;
                _paragraphFormats.Add(normalized);
            }
        }

        _paragraphFormats.Sort((left, right) => left.ParagraphIndex.CompareTo(right.ParagraphIndex));
        var firstFormat = _paragraphFormats.FirstOrDefault(item => item.ParagraphIndex == 0);
        if (firstFormat is not null)
        {
            SetJustification(firstFormat.Alignment, VerticalJustification);
        }
        else
        {
            GetFirstBaselineStart();
        }
    }

    /// <summary>
    /// Grip 0 is the insertion point; grips 1 and 2 sit on the right edge of the local box (middle
    /// and bottom) converted to world space; grip 5 is the rotation handle.
    /// </summary>
    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        var bounds = GetBoundingBox();
        yield return new CadGripPoint(Id, this, CadGripKind.Position, 0, InsertionPoint);
        yield return new CadGripPoint(
            Id,
            this,
            CadGripKind.SaveAs,
            1,
            TextToWorld(new ScPoint(bounds.Right, bounds.MidY, 0)));
        yield return new CadGripPoint(
            Id,
            this,
            CadGripKind.SaveAs,
            2,
            TextToWorld(new ScPoint(bounds.Right, bounds.Bottom, 0)));
        yield return new CadGripPoint(
            Id,
            this,
            CadGripKind.Print,
            5,
            GetRotationGripWorldPoint());
    }

    /// <summary>
    /// The Print grip is handled by the base; a Position grip or index 0 moves the text; grips 1
    /// and 2 turn the dragged point's local X into a new wrap width.
    /// </summary>
    public override void MoveGrip(CadGripPoint grip, ScPoint worldPoint)
    {
        if (grip.GripType == CadGripKind.Print)
        {
            base.MoveGrip(grip, worldPoint);
            return;
        }

        if (grip.GripType == CadGripKind.Position || grip.Index == 0)
        {
            SetInsertionPoint(worldPoint);
            return;
        }

        if (grip.Index is 1 or 2)
        {
            // Working in text space removes rotation, so X is the distance from the insertion
            // point along the text direction.
            var shiftedPoint = WorldToText(worldPoint);
            SetWidth(GetWidthBy(shiftedPoint.X));
        }
    }

    protected override IReadOnlyList<string> GetTextLines()
    {
        return CreateWrappedLines().Select(static line => line.Text).ToList();
    }

    /// <summary>
    /// Width is always the wrap width, even when a long unbreakable word makes the glyphs wider;
    /// height is at least one text height.
    /// </summary>
    protected override (float width, float height) GetTextBoxSize()
    {
        var typeface = GetTypeface();
        var glyphBounds = GetTextLayout(typeface).Bounds;
        return (Width, System.MathF.Max(glyphBounds.Height, Height));
    }

    protected override SKRect GetLocalBounds()
    {
        return GetBoundingBox();
    }

    protected override float GetCacheWidth()
    {
        return Width;
    }

    /// <summary>
    /// Builds one layout line per wrapped line, with y on the baseline. Skia's Ascent is negative,
    /// so subtracting it moves the first baseline down by the ascent from the top offset.
    /// </summary>
    protected override TextLayout BuildTextLayout(SKPaint measurePaint, float originX)
    {
        measurePaint.GetFontMetrics(out var fontMetrics);
        var wrappedLines = CreateWrappedLines(measurePaint);
        var y = RegenerateTextVerticalAlignmentOffset(fontMetrics, wrappedLines) - fontMetrics.Ascent;

        // Left edge of the wrap box relative to the insertion point, derived from the
        // justification.
        var referenceX = -GetHorizontalOffset(Width);
        var lines = new List<TextLayoutLine>();
        var bounds = SKRect.Empty;
        var hasBounds = false;

        for (var index = 0; index < wrappedLines.Count; index++)
        {
            var wrappedLine = wrappedLines[index];
            var paragraphFormat = GetParagraphFormat(wrappedLine.ParagraphIndex);
            var horizontalJustification = ToHorizontalAlign(paragraphFormat.Alignment);
            var firstLineIndent = wrappedLine.IsFirstLineInParagraph
                ? paragraphFormat.FirstLineIndent
                : 0f;

            // Centered lines ignore indents; right-aligned lines respect only the right indent;
            // others use left indent plus the first-line indent. Example: referenceX 0, Width 100,
            // RightIndent 5 puts a right-aligned anchor at 95.
            var anchorX = horizontalJustification switch
            {
                SKTextAlign.Center => referenceX + (Width / 2f),
                SKTextAlign.Right => referenceX + Width - paragraphFormat.RightIndent,
                _ => referenceX + paragraphFormat.LeftIndent + firstLineIndent
            };

            // The 0.1 × Height floor gives empty lines a nonzero box, so they still contribute to
            // the union of bounds.
            var measuredWidth = System.MathF.Max(
                MeasureWidth(measurePaint, wrappedLine.Text),
                Height * 0.1f);
            var adjustedX = horizontalJustification switch
            {
                SKTextAlign.Center => anchorX - (measuredWidth / 2f),
                SKTextAlign.Right => anchorX - measuredWidth,
                _ => anchorX
            };

            var originY = y;
            var lineBounds = new SKRect(
                adjustedX,
                originY + fontMetrics.Ascent,
                adjustedX + measuredWidth,
                originY + fontMetrics.Descent);

            lines.Add(new TextLayoutLine(
                wrappedLine.Text,
                anchorX,
                originY,
                lineBounds,
                horizontalJustification));

            if (!hasBounds)
            {
                bounds = lineBounds;
                hasBounds = true;
            }
            else
            {
                bounds.Union(lineBounds);
            }

            // Spacing is added between lines only, using the current line's paragraph factor,
            // floored at 0.1 so lines never overlap completely.
            if (index < wrappedLines.Count - 1)
            {
                y += Height * System.MathF.Max(0.1f, paragraphFormat.LineSpacingFactor);
            }
        }

        return new TextLayout(lines, hasBounds ? bounds : SKRect.Empty, originX);
    }

    public override ScEntity Clone()
    {
        var clone = new ScMText(
            InsertionPoint,
            TextString,
            Height,
            Width,
            LayerName,
            ColorName,
            LineTypeName,
            LineWeight);
        CopyPropertiesTo(clone);
        clone.SetParagraphFormats(_paragraphFormats);
        return clone;
    }

    /// <summary>
    /// Widens the factor and forwards it to the double overload, so both paths scale the width.
    /// </summary>
    public override void ScaleAbout(ScPoint origin, float factor)
    {
        ScaleAbout(origin, (double)factor);
    }

    public override void ScaleAbout(ScPoint origin, double factor)
    {
        base.ScaleAbout(origin, factor);
        // Absolute value keeps the width positive under a mirroring (negative) factor. Example:
        // Width 50 scaled by -2 gives 100.
        Width = (float)System.Math.Max(System.Math.Abs(Width * factor), 0.001);
        GetFirstBaselineStart();
    }

    /// <summary>
    /// Centered text extends equally on both sides of the anchor, so the width is twice the drag
    /// distance: dragging to x = 30 gives 60. For left justification a negative x is passed
    /// through, and SetWidth turns it into 0.001.
    /// </summary>
    private float GetWidthBy(float x)
    {
        return HorizontalJustification switch
        {
            TextHorizontalJustification.Center or TextHorizontalJustification.Middle => System.MathF.Abs(x) * 2f,
            TextHorizontalJustification.Right => System.MathF.Abs(x),
            _ => x,
        };
    }

    /// <summary>
    /// Spans the full wrap width horizontally and the glyph extent vertically, then unions the
    /// glyph bounds so text overflowing the box is still covered.
    /// </summary>
    private SKRect GetBoundingBox()
    {
        var typeface = GetTypeface();
        var glyphBounds = GetTextLayout(typeface).Bounds;
        var width = -GetHorizontalOffset(Width);

        var boundingBox = new SKRect(width, glyphBounds.Top, width + Width, glyphBounds.Bottom);
        boundingBox.Union(glyphBounds);
        return boundingBox;
    }

    /// <summary>
    /// Shifts the first line upward by all or half of the block height for bottom/baseline or
    /// middle justification; any other value keeps the top at the insertion point.
    /// </summary>
    private float RegenerateTextVerticalAlignmentOffset(
        SKFontMetrics fontMetrics,
        IReadOnlyList<MTextWrappedLine> wrappedLines)
    {
        var totalHeight = GetRenderedTextHeight(fontMetrics, wrappedLines);
        return VerticalJustification switch
        {
            TextVerticalJustification.Baseline or TextVerticalJustification.Bottom => -totalHeight,
            TextVerticalJustification.Middle => -totalHeight / 2f,
            _ => 0f
        };
    }

    /// <summary>
    /// Sums the advances between lines, one fewer than the line count, then adds one line's
    /// ascent-to-descent height. Example: three lines at Height 10 and factor 1.5 give 30 plus one
    /// line height.
    /// </summary>
    private float GetRenderedTextHeight(
        SKFontMetrics fontMetrics,
        IReadOnlyList<MTextWrappedLine> wrappedLines)
    {
        if (wrappedLines.Count == 0)
        {
            return fontMetrics.Descent - fontMetrics.Ascent;
        }

        var height = 0f;
        for (var index = 0; index < wrappedLines.Count - 1; index++)
        {
            var paragraphFormat = GetParagraphFormat(wrappedLines[index].ParagraphIndex);
            height += Height * System.MathF.Max(0.1f, paragraphFormat.LineSpacingFactor);
        }

        return height + fontMetrics.Descent - fontMetrics.Ascent;
    }

    private List<MTextWrappedLine> CreateWrappedLines()
    {
        // Measuring paint matches the rendered size and horizontal scale, so wrap decisions agree
        // with BuildTextLayout; it is disposed once wrapping finishes.
        var typeface = GetTypeface();
        SKPaint paint = new()
        {
            TextSize = GetCapHeightScale(Height, typeface),
            TextScaleX = WidthFactor,
            Typeface = typeface
        };
        using var measurePaint = paint;

        return CreateWrappedLines(measurePaint);
    }

    private List<MTextWrappedLine> CreateWrappedLines(SKPaint measurePaint)
    {
        var wrappedLines = new List<MTextWrappedLine>();
        // Paragraph breaks are matched case-insensitively and become newlines; the other sequence
        // is stripped before measuring. A paragraph's position in this split is its format index.
        var sourceLines = TextString
            .Replace("\\P", "\n", System.StringComparison.OrdinalIgnoreCase)
            .Replace("\\~", string.Empty)
            .Split('\n');

        for (var paragraphIndex = 0; paragraphIndex < sourceLines.Length; paragraphIndex++)
        {
            var sourceLine = sourceLines[paragraphIndex];
            var paragraphFormat = GetParagraphFormat(paragraphIndex);
            var availableWidth = GetAvailableTextWidth(paragraphFormat, firstLine: true);
            // An empty paragraph still yields one blank line, so blank paragraphs keep their
            // vertical space.
            if (sourceLine.Length == 0)
            {
                wrappedLines.Add(new MTextWrappedLine(string.Empty, paragraphIndex, IsFirstLineInParagraph: true));
                continue;
            }

            if (FitsOnLine(measurePaint, sourceLine, availableWidth))
            {
                wrappedLines.Add(new MTextWrappedLine(sourceLine, paragraphIndex, IsFirstLineInParagraph: true));
                continue;
            }

            // Greedy wrap: words are appended while the candidate fits. When one overflows, the
            // built line is emitted and the word starts the next line. A word wider than the width
            // alone is never split and lands on its own line.
            var current = string.Empty;
            var isFirstLineInParagraph = true;
            var words = sourceLine.Split(' ');
            foreach (var word in words)
            {
                var candidate = current.Length == 0
                    ? word
                    : current + " " + word;

                if (MeasureWidth(measurePaint, candidate) <= availableWidth)
                {
                    current = candidate;
                    continue;
                }

                if (current.Length > 0)
                {
                    wrappedLines.Add(new MTextWrappedLine(current, paragraphIndex, isFirstLineInParagraph));
                    isFirstLineInParagraph = false;
                    // Lines after the first no longer subtract the first-line indent.
                    availableWidth = GetAvailableTextWidth(paragraphFormat, firstLine: false);
                }

                current = word;
            }

            wrappedLines.Add(new MTextWrappedLine(current, paragraphIndex, isFirstLineInParagraph));
        }

        // A safety net that keeps callers' indexing of the first line valid.
        return wrappedLines.Count == 0
            ? new List<MTextWrappedLine> { new(string.Empty, 0, IsFirstLineInParagraph: true) }
            : wrappedLines;
    }

    /// <summary>
    /// Negative indents are ignored rather than widening the line. Example: Width 100, indents 5
    /// and 5, first-line indent 10 gives 80 for the first line and 90 for the rest, never less than
    /// 0.001.
    /// </summary>
    private float GetAvailableTextWidth(CadMTextParagraphFormat format, bool firstLine)
    {
        var firstLineIndent = firstLine ? System.MathF.Max(0f, format.FirstLineIndent) : 0f;
        return System.MathF.Max(
            Width
            - System.MathF.Max(0f, format.LeftIndent)
            - System.MathF.Max(0f, format.RightIndent)
            - firstLineIndent,
            0.001f);
    }

    /// <summary>
    /// Returning true keeps the paragraph on one line. That happens when the width is non-finite or
    /// under two text heights, or when a single word is wider than the width, because wrapping
    /// cannot help then.
    /// </summary>
    private bool FitsOnLine(SKPaint paint, string text, float availableWidth)
    {
        if (!float.IsFinite(availableWidth) || availableWidth < Height * 2f)
        {
            return true;
        }

        var longestWord = text
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(token => MeasureWidth(paint, token))
            .DefaultIfEmpty(0f)
            .Max();
        if (availableWidth < longestWord)
        {
            return true;
        }

        var fullWidth = MeasureWidth(paint, text);
        // Text that fails this check always goes through word-by-word wrapping, even if its full
        // width would fit.
        if (!IsNormalTextForWrapDecision(text))
        {
            return false;
        }

        return fullWidth < availableWidth;
    }

    /// <summary>
    /// True for 1–40 trimmed characters with at most four words, or with more words when there is a
    /// digit plus a degree sign, apostrophe, double quote or period.
    /// </summary>
    private static bool IsNormalTextForWrapDecision(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0 || trimmed.Length > 40)
        {
            return false;
        }

        if (trimmed.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Length <= 4)
        {
            return true;
        }

        return trimmed.Any(System.Char.IsDigit)
            && (trimmed.Contains('°', System.StringComparison.Ordinal)
                || trimmed.Contains('\'', System.StringComparison.Ordinal)
                || trimmed.Contains('"', System.StringComparison.Ordinal)
                || trimmed.Contains('.', System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Fallback formats are built on each call and not stored, so they follow later changes to
    /// HorizontalJustification.
    /// </summary>
    private CadMTextParagraphFormat GetParagraphFormat(int paragraphIndex)
    {
        var index = System.Math.Max(0, paragraphIndex);
        var format = _paragraphFormats.FirstOrDefault(item => item.ParagraphIndex == index);
        if (format is null)
        {
            format = new CadMTextParagraphFormat
            {
                ParagraphIndex = index,
                Alignment = HorizontalJustification,
                LineSpacingFactor = 1.5f
            };
        }

        return format;
    }

    /// <summary>
    /// Center and Middle both center; any other value is left-aligned.
    /// </summary>
    private static SKTextAlign ToHorizontalAlign(TextHorizontalJustification alignment)
    {
        return alignment switch
        {
            TextHorizontalJustification.Center => SKTextAlign.Center,
            TextHorizontalJustification.Middle => SKTextAlign.Center,
            TextHorizontalJustification.Right => SKTextAlign.Right,
            _ => SKTextAlign.Left
        };
    }

    private static float MeasureWidth(SKPaint paint, string text)
    {
        // Null or empty text measures as 0 without calling Skia.
        return string.IsNullOrEmpty(text) ? 0f : paint.MeasureText(text);
    }

    private static float NormalizeWidth(float value)
    {
        return !float.IsFinite(value) || value <= 0 ? 0.001f : value;
    }

    /// <summary>
    /// Scales the text height by paragraph 0's spacing and the caller's factor. Example: Height 10,
    /// spacing 1.5, factor 2 gives 30.
    /// </summary>
    public override float GetLineSpacing(float factor)
    {
        return Height * PrimaryLineSpacingFactor * factor;
    }

    /// <summary>
    /// One output line, the paragraph whose format it uses, and whether the first-line indent
    /// applies to it.
    /// </summary>
    private sealed record MTextWrappedLine(string Text, int ParagraphIndex, bool IsFirstLineInParagraph);
}
