/*
 * Base for text entities that lays out one or more lines with SkiaSharp and places them in the
 * world by insertion point, rotation and mirror flags. Subclasses supply the lines and a box size,
 * and the layout built from them is cached under a key of every input that shapes it, so each
 * setter only has to notify the base class. Draw, hit testing, grips and bounds all read that
 * cached layout in a text space whose Y grows downward, then convert it with TextToWorld or
 * WorldToText. The justification and attachment setters keep the two alignment forms in step.
 */
using Collections;
using Localization;
using Platform;
using SkiaSharp;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

/// <summary>
/// Provides shared text anchoring, styling, and geometry behavior for DXF text entities.
/// </summary>
public abstract class ScText : ScEntity
{
    /// <summary>
    /// Line spacing as a multiple of the text height.
    /// </summary>
    public const float LineSpacingFactor = 1.5f;

    /// <summary>
    /// Last layout built by GetTextLayout together with the key it was built for; a null value or a
    /// key mismatch triggers a rebuild.
    /// </summary>
    private TextLayout? _cachedLayout;
    private TextLayoutCacheKey _cachedLayoutKey;
    /// <summary>
    /// Paint reused across Draw calls and reset at the start of each one, so no settings from a
    /// previous frame carry over.
    /// </summary>
    private SKPaint? _renderPaint;

    /// <summary>
    /// Gets the text lines to lay out.
    /// </summary>
    protected abstract IReadOnlyList<string> GetTextLines();

    /// <summary>
    /// Gets the width and height of the text box before alignment.
    /// </summary>
    protected abstract (float width, float height) GetTextBoxSize();

    /// <summary>
    /// Height is clamped to at least 0.001, and a style with a positive height then overrides the
    /// height argument, because ApplyTextStyle calls SetHeight in that case.
    /// </summary>
    protected ScText(
        ScPoint insertionPoint,
        string textString,
        float height,
        string layerName,
        string? lineType,
        string? color,
        float elevation,
        CadTextStyle? textStyle = null)
        : base(layerName, lineType, color, elevation)
    {
        InsertionPoint = insertionPoint;
        TextString = textString;
        Height = MathF.Max(height, 0.001f);
        ApplyTextStyle(textStyle ?? new CadTextStyle(StringTable.DefaultTextStyleName()));
    }

    /// <summary>
    /// Anchor point of the text in world coordinates.
    /// </summary>
    public ScPoint InsertionPoint { get; private set; }

    /// <summary>
    /// The text value.
    /// </summary>
    public string TextString { get; private set; }

    /// <summary>
    /// Alias used by SeltaNo for DXF compatibility.
    /// </summary>
    public string Text => TextString;

    /// <summary>
    /// Text height in drawing units.
    /// </summary>
    public float Height { get; private set; }

    /// <summary>
    /// Rotation around the insertion point in degrees.
    /// </summary>
    public float RotationDegrees { get; private set; }

    /// <summary>
    /// Decoded DXF TEXTSTYLE table name.
    /// </summary>
    public string StyleName { get; private set; } = StringTable.DefaultTextStyleName();

    /// <summary>
    /// Alias used by SeltaNo style processing.
    /// </summary>
    public string TextStyleName => StyleName;

    /// <summary>
    /// Native TrueType family name derived from DXF style/font metadata.
    /// </summary>
    public string FontName { get; private set; } = StringTable.DefaultFontFamilyName();

    /// <summary>
    /// Native TrueType style name derived from DXF font metadata.
    /// </summary>
    public string FontStyle { get; private set; } = StringTable.DefaultFontStyleName();

    /// <summary>
    /// DXF text style width factor.
    /// </summary>
    public float WidthFactor { get; private set; } = 1f;

    /// <summary>
    /// DXF text style oblique angle in degrees.
    /// </summary>
    public float ObliqueAngle { get; private set; }

    /// <summary>
    /// True when the text style uses a negative Y height sign.
    /// </summary>
    public bool IsUpsideDown { get; private set; }

    /// <summary>
    /// True when the text style uses a negative X width sign.
    /// </summary>
    public bool IsBackwards { get; private set; }

    /// <summary>
    /// Horizontal MTEXT/DTEXT alignment.
    /// </summary>
    public TextHorizontalJustification HorizontalJustification { get; private set; }

    /// <summary>
    /// Vertical MTEXT/DTEXT alignment.
    /// </summary>
    public TextVerticalJustification VerticalJustification { get; private set; }

    /// <summary>
    /// MTEXT attachment point when available.
    /// </summary>
    public TextAttachmentPoint AttachmentPoint { get; private set; }

    /// <summary>
    /// Updates the rendered text value.
    /// </summary>
    public void SetText(string textString)
    {
        // The layout cache is keyed on the text, so changing it here is enough for the next layout
        // request to rebuild.
        TextString = textString;
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Applies a decoded DXF text style. A zero style height means variable height and keeps
    /// the current text entity height, while style width and oblique settings are preserved.
    /// </summary>
    public void ApplyTextStyle(CadTextStyle textStyle)
    {
        StyleName = textStyle.Name;
        FontName = textStyle.FontName;
        FontStyle = textStyle.FontStyle;
        // The width factor is clamped to at least 0.01, which keeps the horizontal text scale
        // positive.
        WidthFactor = MathF.Max(textStyle.WidthFactor, 0.01f);
        ObliqueAngle = textStyle.ObliqueAngle;
        IsUpsideDown = textStyle.IsUpsideDown;
        IsBackwards = textStyle.IsBackwards;
        // A style height of zero or less leaves Height untouched but still notifies, since the
        // font, width and oblique settings above may have changed.
        if (textStyle.Height > 0f)
            SetHeight(textStyle.Height);
        else
            base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Updates the insertion point.
    /// </summary>
    public void SetInsertionPoint(ScPoint insertionPoint)
    {
        InsertionPoint = insertionPoint;
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Updates native font metadata used to create the SkiaSharp typeface.
    /// </summary>
    public void SetStyleAndFonts(string? styleName, string? fontName, string? fontStyle)
    {
        // Null, empty or whitespace names fall back to the string table defaults, so the typeface
        // lookup always receives a non-empty family and style.
        StyleName = string.IsNullOrWhiteSpace(styleName) ? StringTable.DefaultTextStyleName() : styleName;
        FontName = string.IsNullOrWhiteSpace(fontName) ? StringTable.DefaultFontFamilyName() : fontName;
        FontStyle = string.IsNullOrWhiteSpace(fontStyle) ? StringTable.DefaultFontStyleName() : fontStyle;
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Updates font size in drawing units.
    /// </summary>
    public void SetHeight(float height)
    {
        // Same 0.001 floor as the constructor, so cap-height scaling and layout never see a zero
        // or negative height.
        Height = MathF.Max(height, 0.001f);
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Updates rotation around the insertion point.
    /// </summary>
    public void SetRotationDegrees(float rotationDegrees)
    {
        // Stored normalized into [0, 360), for example -90 becomes 270.
        RotationDegrees = NormalizeDegrees(rotationDegrees);
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Gets the rotation grip point in world coordinates.
    /// </summary>
    public ScPoint GetRotationGripWorldPoint() => TextToWorld(GetRotationGripPoint(GetLocalBounds()));

    /// <summary>
    /// Gets the insertion point.
    /// </summary>
    public ScPoint GetInsertionPoint() => InsertionPoint;

    /// <summary>
    /// Updates horizontal text width factor.
    /// </summary>
    public void SetWidthFactor(float widthFactor)
    {
        // Same 0.01 floor used by ApplyTextStyle and SetTextProperties.
        WidthFactor = MathF.Max(widthFactor, 0.01f);
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Updates the oblique/italic rendering angle in degrees.
    /// </summary>
    public void SetObliqueAngle(float obliqueAngle)
    {
        ObliqueAngle = obliqueAngle;
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Updates DXF alignment metadata.
    /// </summary>
    public void SetJustification(
        TextHorizontalJustification horizontalJustification,
        TextVerticalJustification verticalJustification)
    {
        // The attachment point is derived from the pair here, so all three alignment properties
        // stay consistent.
        HorizontalJustification = horizontalJustification;
        VerticalJustification = verticalJustification;
        AttachmentPoint = ToAttachmentPoint(horizontalJustification, verticalJustification);
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Updates DXF attachment metadata and keeps 2D horizontal/vertical alignment in sync.
    /// </summary>
    public void SetAttachmentPoint(TextAttachmentPoint attachmentPoint)
    {
        // The reverse direction: the horizontal and vertical pair is derived from the attachment
        // value through ToJustifications.
        AttachmentPoint = attachmentPoint;
        (TextHorizontalJustification horizontalJustification, TextVerticalJustification verticalJustification) =
            ToJustifications(attachmentPoint);
        HorizontalJustification = horizontalJustification;
        VerticalJustification = verticalJustification;
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Gets the layout bounds in text space before rotation.
    /// </summary>
    public SKRect GetTextSpaceBounds() => GetLocalBounds();

    /// <summary>
    /// Transforms a text-relative point into world coordinates.
    /// </summary>
    public ScPoint TransformToWorld(ScPoint point) => TextToWorld(point);

    /// <summary>
    /// Gets the font size derived from the cap height, multiplied by the given scale.
    /// </summary>
    public float GetScaledHeight(float scale)
    {
        // Font size is the cap-height conversion of Height for this entity's typeface, so the
        // result depends on the font's metrics, not only on Height.
        SKTypeface typeface = GetTypeface();
        return GetCapHeightScale(Height, typeface) * scale;
    }

    /// <summary>
    /// Gets the line spacing for the given scale.
    /// </summary>
    public virtual float GetLineSpacing(float styleSize)
    {
        // Depends only on Height and the fixed 1.5 factor, not on font metrics; for Height 2 and
        // styleSize 1 it returns 3.
        return Height * LineSpacingFactor * styleSize;
    }

    /// <summary>
    /// Sets all DXF text style/alignment metadata in one cache invalidation.
    /// </summary>
    public void SetTextProperties(
        string? styleName,
        string? fontName,
        string? fontStyle,
        float widthFactor,
        float obliqueAngle,
        bool isUpsideDown,
        bool isBackwards,
        TextHorizontalJustification horizontalJustification = TextHorizontalJustification.Left,
        TextVerticalJustification verticalJustification = TextVerticalJustification.Baseline,
        TextAttachmentPoint attachmentPoint = TextAttachmentPoint.Left)
    {
        // Unlike SetJustification and SetAttachmentPoint, all three alignment values are stored
        // exactly as given, without deriving one from another.
        StyleName = string.IsNullOrWhiteSpace(styleName) ? StringTable.DefaultTextStyleName() : styleName;
        FontName = string.IsNullOrWhiteSpace(fontName) ? StringTable.DefaultFontFamilyName() : fontName;
        FontStyle = string.IsNullOrWhiteSpace(fontStyle) ? StringTable.DefaultFontStyleName() : fontStyle;
        WidthFactor = MathF.Max(widthFactor, 0.01f);
        ObliqueAngle = obliqueAngle;
        IsUpsideDown = isUpsideDown;
        IsBackwards = isBackwards;
        HorizontalJustification = horizontalJustification;
        VerticalJustification = verticalJustification;
        AttachmentPoint = attachmentPoint;
        base.NotifyGeometryChanged();
    }

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> worldToScreen, float screenScale, bool isDarkTheme)
    {
        // Level-of-detail cutoff: text whose projected height, times RenderScaling, falls below
        // the configured minimum pixel height is counted as skipped and not drawn.
        float screenTextHeight = Height * screenScale;
        if (screenTextHeight * RenderScaling < ActiveRenderingOptions.MinimumTextScreenHeightPixels)
        {
            CadRenderDiagnostics.TextLodSkipCount++;
            return;
        }

        SKPoint drawPosition = worldToScreen(InsertionPoint);
        SKTypeface typeface = GetTypeface();
        TextLayout layout = GetTextLayout(typeface);
        // Layout sizes are in drawing units, so the font size and each line offset are multiplied
        // by screenScale to reach pixels.
        float fontSize = layout.TextSize * screenScale;

        SKPaint paint = _renderPaint ?? (_renderPaint = new SKPaint());
        paint.Reset();
        paint.Color = IsSelected ? SKColors.Orange : ResolveDrawColor(isDarkTheme);
        // Antialiasing is turned off only while navigation is active and the projected text height
        // is under 8 pixels.
        paint.IsAntialias = !IsNavigationInteractionActive || screenTextHeight >= 8f;
        paint.TextSize = fontSize;
        paint.Style = SKPaintStyle.Fill;
        // Oblique degrees become a horizontal skew of tan(-angle); for example, 15 degrees gives
        // about -0.268.
        paint.TextSkewX = MathF.Tan(-ObliqueAngle * MathF.PI / 180f);
        paint.TextScaleX = WidthFactor;
        paint.Typeface = typeface;

        canvas.Save();
        // Rotation and mirror scaling both pivot on the projected insertion point, so the per-line
        // offsets below are applied in the rotated and mirrored frame.
        canvas.RotateDegrees(-RotationDegrees, drawPosition.X, drawPosition.Y);
        canvas.Scale(IsBackwards ? -1f : 1f, IsUpsideDown ? -1f : 1f, drawPosition.X, drawPosition.Y);
        foreach (TextLayoutLine line in layout.Lines)
        {
            // Each line is drawn at its layout X offset, which is 0, and Skia's TextAlign
            // positions the run left, centered or right around that point.
            paint.TextAlign = line.TextAlign;
            canvas.DrawText(
                line.Text,
                drawPosition.X + (line.X * screenScale),
                drawPosition.Y + (line.BaselineY * screenScale),
                paint);
        }

        // Restore undoes the rotation and scale so later entities draw with the caller's canvas
        // state.
        canvas.Restore();
        CadRenderDiagnostics.TextRenderCount++;
    }

    public override bool HitTest(ScPoint point, float tolerance)
    {
        // The point is taken into text space, so the test uses the unrotated layout box, inflated
        // by the tolerance on every side.
        SKRect bounds = GetLocalBounds();
        bounds.Inflate(tolerance, tolerance);
        ScPoint mapped = WorldToText(point);
        return bounds.Contains(mapped.X, mapped.Y);
    }

    public override float GetHitDistance(ScPoint point, float maximumDistance)
    {
        SKRect bounds = GetLocalBounds();
        ScPoint mapped = WorldToText(point);
        float boundsDistance = DistanceToLocalBounds(mapped, bounds);
        if (boundsDistance > maximumDistance)
            return float.PositiveInfinity;

        // Points inside the box get a tiny score, the distance to the box centre times 0.001, so
        // they rank ahead of outside hits and, among overlapping texts, the one whose centre is
        // nearer wins; a centre distance of 10 scores 0.01.
        if (boundsDistance <= float.Epsilon)
            return GetCenterDistance(mapped, bounds) * 0.001f;

        return boundsDistance;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        yield return InsertionPoint;
    }

    public override IEnumerable<CadGripPoint> GetGripPoints()
    {
        SKRect bounds = GetLocalBounds();
        // The origin of text space is the insertion point, so the position grip is offered only
        // when the insertion point lies within one text height of the layout box.
        if (DistanceToLocalBounds(new ScPoint(0f, 0f, 0f), bounds) <= Height)
            yield return new CadGripPoint(Id, this, CadGripKind.Position, 0, InsertionPoint);
        // Indices 1 to 4 run around the text box from its top-left corner, and index 5 is the
        // rotation grip, which uses the Print kind.
        yield return new CadGripPoint(Id, this, CadGripKind.Corner, 1, TextToWorld(new ScPoint(bounds.Left, bounds.Top, 0f)));
        yield return new CadGripPoint(Id, this, CadGripKind.Corner, 2, TextToWorld(new ScPoint(bounds.Right, bounds.Top, 0f)));
        yield return new CadGripPoint(Id, this, CadGripKind.Corner, 3, TextToWorld(new ScPoint(bounds.Right, bounds.Bottom, 0f)));
        yield return new CadGripPoint(Id, this, CadGripKind.Corner, 4, TextToWorld(new ScPoint(bounds.Left, bounds.Bottom, 0f)));
        yield return new CadGripPoint(Id, this, CadGripKind.Print, 5, GetRotationGripWorldPoint());
    }

    public override void MoveGrip(CadGripPoint gripPoint, ScPoint point)
    {
        // Position grips place the insertion point exactly; corner grips move the whole text by
        // the pointer's offset from the grabbed corner; Print grips set the rotation.
        if (gripPoint.GripType == CadGripKind.Position)
            SetInsertionPoint(point);
        else if (gripPoint.GripType == CadGripKind.Corner)
            SetInsertionPoint(InsertionPoint.Translate(
                point.PreciseX - gripPoint.WorldPoint.PreciseX,
                point.PreciseY - gripPoint.WorldPoint.PreciseY));
        else if (gripPoint.GripType == CadGripKind.Print)
            SetRotationDegrees(ComputeRotationDegrees(point));
    }

    public override SKRect GetBounds()
    {
        // Transforms all four corners because rotation and mirroring can put any of them at the
        // world extremes, then takes their enclosing rectangle.
        SKRect local = GetLocalBounds();
        ScPoint topLeft = TextToWorld(new ScPoint(local.Left, local.Top, 0f));
        ScPoint topRight = TextToWorld(new ScPoint(local.Right, local.Top, 0f));
        ScPoint bottomRight = TextToWorld(new ScPoint(local.Right, local.Bottom, 0f));
        ScPoint bottomLeft = TextToWorld(new ScPoint(local.Left, local.Bottom, 0f));
        return GetBoundingRect(new[] { topLeft, topRight, bottomRight, bottomLeft });
    }

    public override void Translate(float deltaX, float deltaY)
    {
        Translate((double)deltaX, (double)deltaY);
    }

    public override void Translate(double deltaX, double deltaY)
    {
        // Only the anchor moves; the layout lives in text space relative to it, so the cached
        // layout key stays the same.
        InsertionPoint = InsertionPoint.Translate(deltaX, deltaY);
        base.NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint center, float degrees)
    {
        InsertionPoint = InsertionPoint.RotateAround(center, degrees);
        // The anchor orbits the centre and the text turns by the same angle, keeping its
        // orientation relative to the rotated drawing.
        RotationDegrees += degrees;
        RotationDegrees = NormalizeDegrees(RotationDegrees);
        base.NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint center, float scale)
    {
        ScaleAbout(center, (double)scale);
    }

    public override void ScaleAbout(ScPoint center, double scale)
    {
        InsertionPoint = InsertionPoint.ScaleAround(center, scale);
        // The absolute value keeps Height positive under a negative scale, and the 0.001 floor
        // matches SetHeight.
        Height = (float)Math.Max(Math.Abs(Height * scale), 0.001);
        base.NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint a, ScPoint b)
    {
        InsertionPoint = ReflectPoint(InsertionPoint, a, b);
        // Reflection negates the rotation angle; the IsBackwards and IsUpsideDown flags are left
        // as they are.
        RotationDegrees = -RotationDegrees;
        RotationDegrees = NormalizeDegrees(RotationDegrees);
        base.NotifyGeometryChanged();
    }

    /// <summary>
    /// Copies style, alignment and rotation directly into the clone's private setters without
    /// calling its notify methods, then copies the base state.
    /// </summary>
    protected void CopyPropertiesTo(ScText clone)
    {
        clone.RotationDegrees = RotationDegrees;
        clone.StyleName = StyleName;
        clone.FontName = FontName;
        clone.FontStyle = FontStyle;
        clone.WidthFactor = WidthFactor;
        clone.ObliqueAngle = ObliqueAngle;
        clone.IsUpsideDown = IsUpsideDown;
        clone.IsBackwards = IsBackwards;
        clone.HorizontalJustification = HorizontalJustification;
        clone.VerticalJustification = VerticalJustification;
        clone.AttachmentPoint = AttachmentPoint;
        CopyStateTo(clone);
        // When the alignment is not left and baseline, this call builds and caches the clone's
        // layout as a side effect; the returned point is not used.
        clone.GetFirstBaselineStart();
    }

    protected float MeasureTextWidth(string value)
    {
        // Estimate without font measurement: 0.6 of the height per character, scaled by the width
        // factor, never below one height; "ABCD" at height 2 and factor 1 gives 4.8, and an empty
        // string gives 2.
        return MathF.Max(value.Length * Height * 0.6f * WidthFactor, Height);
    }

    protected SKRect GetAlignedTextBox()
    {
        (float defaultWidth, float currentHeight) = GetTextBoxSize();
        // The box is shifted so the insertion point sits at the justified edge; for width 10,
        // height 4, Right and Middle it spans x from -10 to 0 and y from -2 to 2, and for Left and
        // Baseline x from 0 to 10 and y from -4 to 0.
        float xOffset = -GetHorizontalOffset(defaultWidth);
        float yOffset = -ResolveVerticalOffset(currentHeight);
        return new SKRect(xOffset, yOffset, xOffset + defaultWidth, yOffset + currentHeight);
    }

    /// <summary>
    /// Default bounds are the union of the laid-out line boxes in text space; subclasses may
    /// override this.
    /// </summary>
    protected virtual SKRect GetLocalBounds()
    {
        SKTypeface typeface = GetTypeface();
        return GetTextLayout(typeface).Bounds;
    }

    protected ScPoint TextToWorld(ScPoint point)
    {
        // Text space has Y growing downward, as Skia lays out glyphs, so Y is negated before the
        // local transform, which has Y upward.
        return LocalToWorld(new ScPoint(point.X, -point.Y, 0f));
    }

    internal ScPoint GetFirstBaselineStart()
    {
        // For left and baseline alignment the first line starts at the text-space origin with
        // baseline 0, so the insertion point is returned without building a layout.
        if (HorizontalJustification == TextHorizontalJustification.Left
            && VerticalJustification == TextVerticalJustification.Baseline)
        {
            return InsertionPoint;
        }

        SKTypeface typeface = GetTypeface();
        TextLayout layout = GetTextLayout(typeface);
        if (layout.Lines.Count == 0)
            return InsertionPoint;

        TextLayoutLine firstLine = layout.Lines[0];
        // Otherwise the start is the left edge of the first line's box on its baseline, converted
        // to world coordinates.
        return TextToWorld(new ScPoint(firstLine.Bounds.Left, firstLine.BaselineY, 0f));
    }

    protected ScPoint WorldToText(ScPoint point)
    {
        ScPoint local = WorldToLocal(point);
        // Inverse of TextToWorld: world into local coordinates, then Y negated back to the
        // downward text-space axis.
        return new ScPoint(local.X, -local.Y, 0f);
    }

    /// <summary>
    /// Included in the layout cache key, so a subclass whose layout depends on a width can return
    /// it here to trigger rebuilds when it changes.
    /// </summary>
    protected virtual float GetCacheWidth() => 0f;

    protected override void OnGeometryUpdated()
    {
        // Dropping the cached layout forces the next GetTextLayout call to rebuild even if the key
        // would match.
        _cachedLayout = null;
    }

    protected TextLayout GetTextLayout(SKTypeface typeface)
    {
        // The key holds every input that changes the layout except position and rotation, which
        // are applied afterwards; the typeface itself is not in the key, but the font name and
        // style it is looked up from are.
        var cacheKey = new TextLayoutCacheKey(
            TextString,
            Height,
            StyleName,
            FontName,
            FontStyle,
            WidthFactor,
            ObliqueAngle,
            IsUpsideDown,
            IsBackwards,
            HorizontalJustification,
            VerticalJustification,
            AttachmentPoint,
            GetCacheWidth());
        if (_cachedLayout is not null && _cachedLayoutKey.Equals(cacheKey))
            return _cachedLayout;

        // The paint is sized so that the font's cap height equals Height, not to Height directly,
        // and it is disposed once the layout is built.
        float fontSize = GetCapHeightScale(Height, typeface);
        using var paint = new SKPaint
        {
            TextSize = fontSize,
            TextScaleX = WidthFactor,
            TextSkewX = MathF.Tan(-ObliqueAngle * MathF.PI / 180f),
            TextAlign = GetTextAlign(),
            Typeface = typeface
        };

        _cachedLayout = BuildTextLayout(paint, fontSize);
        _cachedLayoutKey = cacheKey;
        // Counted only on rebuilds, so it measures cache misses rather than layout requests.
        CadRenderDiagnostics.TextMeasurementCount++;
        return _cachedLayout;
    }

    protected virtual TextLayout BuildTextLayout(SKPaint paint, float fontSize)
    {
        // Baselines start at the alignment offset and step down by 1.5 heights per line; each line
        // box runs from ascent to descent around its baseline and is moved left by its full or
        // half width for right or center alignment.
        paint.GetFontMetrics(out SKFontMetrics metrics);
        IReadOnlyList<string> lines = GetTextLines();
        // At least one line is used for the vertical offset, but an empty line list produces no
        // lines and empty bounds.
        int lineCount = Math.Max(lines.Count, 1);
        float lineHeight = Height * LineSpacingFactor;
        float alignmentY = GetVerticalAlignOffset(metrics, lineHeight, lineCount);
        SKTextAlign textAlign = GetTextAlign();

        var renderedLines = new List<TextLayoutLine>();
        SKRect bounds = SKRect.Empty;
        bool hasBounds = false;

        int renderedIndex = 0;
        foreach (string line in lines)
        {
            // Width is floored at a tenth of the height, so an empty line still has a box that can
            // be hit or selected.
            float width = MathF.Max(paint.MeasureText(line), Height * 0.1f);
            float xOffset = textAlign switch
            {
                SKTextAlign.Center => -width / 2f,
                SKTextAlign.Right => -width,
                _ => 0f
            };
            float y = alignmentY + (renderedIndex * lineHeight);
            var lineBounds = new SKRect(xOffset, y + metrics.Ascent, xOffset + width, y + metrics.Descent);
            // X stays 0 because Draw lets Skia's TextAlign do the horizontal shift; only the
            // bounds carry the explicit offset.
            renderedLines.Add(new TextLayoutLine(line, 0f, y, lineBounds, textAlign));
            if (!hasBounds)
            {
                bounds = lineBounds;
                hasBounds = true;
            }
            else
            {
                bounds.Union(lineBounds);
            }

            renderedIndex++;
        }

        return new TextLayout(renderedLines, hasBounds ? bounds : SKRect.Empty, fontSize);
    }

    /// <summary>
    /// Applies mirroring flags and rotation, then offsets by the insertion point.
    /// </summary>
    protected ScPoint LocalToWorld(ScPoint point)
    {
        // Mirror flags are applied first, then a counterclockwise rotation by RotationDegrees,
        // then the insertion point is added; Z is added to the insertion Z.
        double px = IsBackwards ? -point.PreciseX : point.PreciseX;
        double py = IsUpsideDown ? -point.PreciseY : point.PreciseY;
        double radians = RotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        return new ScPoint(
            InsertionPoint.PreciseX + (px * cos) - (py * sin),
            InsertionPoint.PreciseY + (px * sin) + (py * cos),
            InsertionPoint.PreciseZ + point.PreciseZ);
    }

    /// <summary>
    /// Subtracts the insertion point, rotates back, then applies mirroring flags.
    /// </summary>
    protected ScPoint WorldToLocal(ScPoint point)
    {
        // Exact inverse of LocalToWorld: translate, rotate by the negated angle, then undo the
        // mirror flags; Z is always returned as 0.
        double dx = point.PreciseX - InsertionPoint.PreciseX;
        double dy = point.PreciseY - InsertionPoint.PreciseY;
        double radians = -RotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double x = (dx * cos) - (dy * sin);
        double y = (dx * sin) + (dy * cos);
        return new ScPoint(IsBackwards ? -x : x, IsUpsideDown ? -y : y, 0d);
    }

    private ScPoint GetRotationGripPoint(SKRect bounds)
    {
        // The grip sits past the top-right corner of the box by 0.35 of the height, but never less
        // than 0.5 drawing units; text-space Top is the smaller Y, so subtracting moves it upward.
        float offset = MathF.Max(Height * 0.35f, 0.5f);
        return new ScPoint(bounds.Right + offset, bounds.Top - offset, 0f);
    }

    private float ComputeRotationDegrees(ScPoint point)
    {
        SKRect unRotatedBounds = GetLocalBounds();
        ScPoint localGrip = GetRotationGripPoint(unRotatedBounds);
        // The grip's angle is taken in the unrotated local frame, with the text-space Y flip and
        // the mirror flags applied, so that subtracting it below makes the grip land under the
        // pointer.
        ScPoint unRotatedGrip = new(localGrip.PreciseX, -localGrip.PreciseY, 0d);
        double xForAngle = IsBackwards ? -unRotatedGrip.PreciseX : unRotatedGrip.PreciseX;
        double unRotatedGripAngle = Math.Atan2(IsUpsideDown ? -unRotatedGrip.PreciseY : unRotatedGrip.PreciseY, xForAngle) * 180 / Math.PI;

        ScPoint insertion = GetInsertionPoint();
        double dx = point.PreciseX - insertion.PreciseX;
        double dy = point.PreciseY - insertion.PreciseY;
        // A pointer on the insertion point has no direction, so the current rotation is kept.
        if ((dx * dx) + (dy * dy) <= 1e-18)
            return RotationDegrees;

        // For example, a grip at 45 degrees locally and a pointer at 90 degrees from the insertion
        // point give a rotation of 45 degrees.
        float targetRotation = (float)(Math.Atan2(dy, dx) * 180 / Math.PI - unRotatedGripAngle);
        return NormalizeDegrees(targetRotation);
    }

    protected float GetHorizontalOffset(float width)
    {
        // Distance from the box's left edge to the insertion point: half the width for Center or
        // Middle, the full width for Right, otherwise 0.
        return HorizontalJustification switch
        {
            TextHorizontalJustification.Center or TextHorizontalJustification.Middle => width / 2f,
            TextHorizontalJustification.Right => width,
            _ => 0f
        };
    }

    private float ResolveVerticalOffset(float height)
    {
        // Distance from the box's top edge to the insertion point; Baseline is treated like Bottom
        // here, placing the box above the anchor.
        return VerticalJustification switch
        {
            TextVerticalJustification.Top => 0f,
            TextVerticalJustification.Middle => height / 2f,
            TextVerticalJustification.Bottom or TextVerticalJustification.Baseline => height,
            _ => height
        };
    }

    /// <summary>
    /// Center and Middle both map to centered Skia alignment, so they lay out the same
    /// horizontally.
    /// </summary>
    protected SKTextAlign GetTextAlign()
    {
        return HorizontalJustification switch
        {
            TextHorizontalJustification.Center or TextHorizontalJustification.Middle => SKTextAlign.Center,
            TextHorizontalJustification.Right => SKTextAlign.Right,
            _ => SKTextAlign.Left
        };
    }

    private static float DistanceToLocalBounds(ScPoint point, SKRect bounds)
    {
        // Each axis contributes only when the point lies outside the box on that axis, so any
        // point inside gives 0.
        float dx = point.X < bounds.Left
            ? bounds.Left - point.X
            : point.X > bounds.Right ? point.X - bounds.Right : 0f;
        float dy = point.Y < bounds.Top
            ? bounds.Top - point.Y
            : point.Y > bounds.Bottom ? point.Y - bounds.Bottom : 0f;
        return MathF.Sqrt((dx * dx) + (dy * dy));
    }

    private static float GetCenterDistance(ScPoint point, SKRect bounds)
    {
        float dx = point.X - bounds.MidX;
        float dy = point.Y - bounds.MidY;
        return MathF.Sqrt((dx * dx) + (dy * dy));
    }

    protected float GetVerticalAlignOffset(SKFontMetrics metrics, float lineHeight, int lineCount)
    {
        // Skia's ascent is negative, so the block height is the line gaps plus descent minus
        // ascent; with ascent -8, descent 2, line height 15 and two lines it is 25.
        float textBlockHeight = (Math.Max(lineCount, 1) - 1) * lineHeight + metrics.Descent - metrics.Ascent;

        // Offsets give the first baseline: Top puts the ascent at 0, Middle centres the block on 0
        // (-4.5 in the example above, spanning -12.5 to 12.5), Bottom puts the last line's descent
        // at 0, and Baseline puts the first baseline at 0.
        return VerticalJustification switch
        {
            TextVerticalJustification.Top => -metrics.Ascent,
            TextVerticalJustification.Middle => -metrics.Ascent - (textBlockHeight / 2f),
            TextVerticalJustification.Bottom => -metrics.Descent - ((Math.Max(lineCount, 1) - 1) * lineHeight),
            _ => 0f
        };
    }

    protected SKTypeface GetTypeface()
    {
        return FontManager.Shared.GetTypeface(FontName, FontStyle);
    }

    /// <summary>
    /// Converts DXF cap height into the corresponding TrueType font size.
    /// TrueType fonts use the EM square, so the font's cap height at size 1 is measured
    /// and the ascent is used when no cap height is available.
    /// </summary>
    public static float GetCapHeightScale(float capHeight, SKTypeface typeface)
    {
        // A non-positive cap height gives size 0.
        if (capHeight <= 0f)
            return 0f;

        using var measurementPaint = new SKPaint
        {
            TextSize = 1f,
            Typeface = typeface
        };
        // Metrics are read at size 1 so the result is a direct ratio; a font whose cap height is
        // 0.7 at size 1 turns a cap height of 2.5 into a size of about 3.571.
        measurementPaint.GetFontMetrics(out SKFontMetrics metrics);
        float unitCapHeight = MathF.Abs(metrics.CapHeight);
        if (unitCapHeight <= 0.0001f)
            unitCapHeight = MathF.Abs(metrics.Ascent);

        // If neither cap height nor ascent is usable, the cap height is returned unchanged as the
        // font size.
        return unitCapHeight > 0.0001f ? capHeight / unitCapHeight : capHeight;
    }

    private static float NormalizeDegrees(float degrees)
    {
        // The C# remainder keeps the sign of the dividend, so negative results are shifted up; -30
        // becomes 330, 725 becomes 5 and 360 becomes 0.
        float normalized = degrees % 360f;
        return normalized < 0f ? normalized + 360f : normalized;
    }

    /// <summary>
    /// Converts the viewer's horizontal/vertical alignment pair into a DXF MTEXT attachment.
    /// </summary>
    public static TextAttachmentPoint ToAttachmentPoint(
        TextHorizontalJustification horizontalJustification,
        TextVerticalJustification verticalJustification)
    {
        // Baseline and any other vertical value map to the plain Left, Center and Right
        // attachments; Middle horizontal maps like Center, so it comes back as Center through
        // ToJustifications.
        return verticalJustification switch
        {
            TextVerticalJustification.Top => horizontalJustification switch
            {
                TextHorizontalJustification.Center or TextHorizontalJustification.Middle => TextAttachmentPoint.TopCenter,
                TextHorizontalJustification.Right => TextAttachmentPoint.TopRight,
                _ => TextAttachmentPoint.TopLeft
            },
            TextVerticalJustification.Middle => horizontalJustification switch
            {
                TextHorizontalJustification.Center or TextHorizontalJustification.Middle => TextAttachmentPoint.MiddleCenter,
                TextHorizontalJustification.Right => TextAttachmentPoint.MiddleRight,
                _ => TextAttachmentPoint.MiddleLeft
            },
            TextVerticalJustification.Bottom => horizontalJustification switch
            {
                TextHorizontalJustification.Center or TextHorizontalJustification.Middle => TextAttachmentPoint.BottomCenter,
                TextHorizontalJustification.Right => TextAttachmentPoint.BottomRight,
                _ => TextAttachmentPoint.BottomLeft
            },
            _ => horizontalJustification switch
            {
                TextHorizontalJustification.Center or TextHorizontalJustification.Middle => TextAttachmentPoint.Center,
                TextHorizontalJustification.Right => TextAttachmentPoint.Right,
                _ => TextAttachmentPoint.Left
            }
        };
    }

    /// <summary>
    /// Converts DXF MTEXT attachment into the viewer's horizontal/vertical alignment pair.
    /// </summary>
    public static (TextHorizontalJustification Horizontal, TextVerticalJustification Vertical) ToJustifications(
        TextAttachmentPoint attachmentPoint)
    {
        // Any attachment not listed, including Left, falls back to left and baseline.
        return attachmentPoint switch
        {
            TextAttachmentPoint.Center => (TextHorizontalJustification.Center, TextVerticalJustification.Baseline),
            TextAttachmentPoint.Right => (TextHorizontalJustification.Right, TextVerticalJustification.Baseline),
            TextAttachmentPoint.TopLeft => (TextHorizontalJustification.Left, TextVerticalJustification.Top),
            TextAttachmentPoint.TopCenter => (TextHorizontalJustification.Center, TextVerticalJustification.Top),
            TextAttachmentPoint.TopRight => (TextHorizontalJustification.Right, TextVerticalJustification.Top),
            TextAttachmentPoint.MiddleLeft => (TextHorizontalJustification.Left, TextVerticalJustification.Middle),
            TextAttachmentPoint.MiddleCenter => (TextHorizontalJustification.Center, TextVerticalJustification.Middle),
            TextAttachmentPoint.MiddleRight => (TextHorizontalJustification.Right, TextVerticalJustification.Middle),
            TextAttachmentPoint.BottomLeft => (TextHorizontalJustification.Left, TextVerticalJustification.Bottom),
            TextAttachmentPoint.BottomCenter => (TextHorizontalJustification.Center, TextVerticalJustification.Bottom),
            TextAttachmentPoint.BottomRight => (TextHorizontalJustification.Right, TextVerticalJustification.Bottom),
            _ => (TextHorizontalJustification.Left, TextVerticalJustification.Baseline)
        };
    }

    /// <summary>
    /// TextSize is the font size in drawing units produced by the cap-height conversion; Draw
    /// multiplies it by the screen scale.
    /// </summary>
    protected sealed record TextLayout(
        IReadOnlyList<TextLayoutLine> Lines,
        SKRect Bounds,
        float TextSize);

    /// <summary>
    /// BaselineY and Bounds are in text space with Y downward; X is the draw offset that Skia
    /// alignment is applied around.
    /// </summary>
    protected sealed record TextLayoutLine(
        string Text,
        float X,
        float BaselineY,
        SKRect Bounds,
        SKTextAlign TextAlign);

    /// <summary>
    /// A record struct, so Equals compares every field by value and any changed input yields a
    /// mismatch and a rebuild.
    /// </summary>
    protected readonly record struct TextLayoutCacheKey(
        string Text,
        float Height,
        string StyleName,
        string FontName,
        string FontStyle,
        float WidthFactor,
        float ObliqueAngle,
        bool IsUpsideDown,
        bool IsBackwards,
        TextHorizontalJustification HorizontalJustification,
        TextVerticalJustification VerticalJustification,
        TextAttachmentPoint AttachmentPoint,
        float Width);
}
