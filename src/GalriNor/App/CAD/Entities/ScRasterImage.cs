/*
 * Places an external raster as a parallelogram in world space: an insertion corner plus width and
 * height vectors, with the other corners derived from them. Draw decodes the bitmap lazily, at
 * most once. It maps the pixel grid onto the screen parallelogram with an affine matrix, fades it
 * by the transparency, and draws an outline when no bitmap loaded or the entity is selected. Hit
 * testing solves for the point's position along the two vectors. Every transform rebuilds the
 * vectors from transformed corners, so rotation, scaling and mirroring keep the shape.
 */
using SkiaSharp;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

/// <summary>Native DXF IMAGE entity. The source pixels remain external; this object stores placement and source reference data.</summary>
public sealed class ScRasterImage : ScEntity
{
    /// <summary>
    /// Decoded bitmap cache, filled at most once by TryGetBitmap; the flag stops a missing or
    /// undecodable file from being retried on every draw.
    /// </summary>
    private SKBitmap? _bitmap;
    private bool _bitmapLoadAttempted;
    private string _sourceFilePath;
    private ScPoint _insertionPoint;
    /// <summary>
    /// Width and height vectors are offsets from InsertionPoint, not positions; BottomRight,
    /// TopLeft and TopRight are derived from them.
    /// </summary>
    private ScPoint _widthVector;
    private ScPoint _heightVector;
    private float _transparencyPercent;
    private int _imageWidthPixels;
    private int _imageHeightPixels;

    public ScRasterImage(string sourceFilePath, ScPoint insertionPoint, ScPoint widthVector, ScPoint heightVector, string layerName, string colorName, string lineTypeName, float lineWeight, float transparencyPercent = 0f, int imageWidthPixels = 0, int imageHeightPixels = 0)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        SourceFilePath = sourceFilePath;
        InsertionPoint = insertionPoint;
        WidthVector = widthVector;
        HeightVector = heightVector;
        // Transparency is kept in percent, 0 opaque to 100 invisible; pixel sizes are stored as
        // given and replaced by the decoded size once the file loads.
        TransparencyPercent = Math.Clamp(transparencyPercent, 0f, 100f);
        ImageWidthPixels = imageWidthPixels;
        ImageHeightPixels = imageHeightPixels;
    }

    public string SourceFilePath { get => _sourceFilePath; private set => _sourceFilePath = value; }
    public ScPoint InsertionPoint { get => _insertionPoint; private set => _insertionPoint = value; }
    public ScPoint WidthVector { get => _widthVector; private set => _widthVector = value; }
    public ScPoint HeightVector { get => _heightVector; private set => _heightVector = value; }
    public float TransparencyPercent { get => _transparencyPercent; private set => _transparencyPercent = value; }
    public int ImageWidthPixels { get => _imageWidthPixels; private set => _imageWidthPixels = value; }
    public int ImageHeightPixels { get => _imageHeightPixels; private set => _imageHeightPixels = value; }
    public ScPoint BottomRight => InsertionPoint.Translate(WidthVector.X, WidthVector.Y);
    public ScPoint TopLeft => InsertionPoint.Translate(HeightVector.X, HeightVector.Y);
    public ScPoint TopRight => BottomRight.Translate(HeightVector.X, HeightVector.Y);

    public override void Draw(SKCanvas canvas, Func<ScPoint, SKPoint> toScreen, float dpiScale, bool ignoreSelectionColor)
    {
        var p0 = toScreen(InsertionPoint);
        var px = toScreen(BottomRight);
        var py = toScreen(TopLeft);
        var bitmap = TryGetBitmap();
        if (bitmap is not null && bitmap.Width > 0 && bitmap.Height > 0)
        {
            // The paint's alpha fades the bitmap; see ToAlpha.
            using var paint = new SKPaint
            {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.Medium,
                Color = new SKColor(255, 255, 255, ToAlpha(TransparencyPercent))
            };
            // Affine map sending pixel (0,0) to the insertion corner, (Width,0) to BottomRight and
            // (0,Height) to TopLeft, so rotation, skew and mirroring in the vectors carry over to
            // the pixels.
            var matrix = new SKMatrix
            {
                ScaleX = (px.X - p0.X) / bitmap.Width,
                SkewX = (py.X - p0.X) / bitmap.Height,
                TransX = p0.X,
                SkewY = (px.Y - p0.Y) / bitmap.Width,
                ScaleY = (py.Y - p0.Y) / bitmap.Height,
                TransY = p0.Y,
                Persp0 = 0f,
                Persp1 = 0f,
                Persp2 = 1f
            };
            // Save and Restore keep the matrix from affecting later drawing on the canvas.
            canvas.Save();
            canvas.Concat(ref matrix);
            canvas.DrawBitmap(bitmap, 0f, 0f, paint);
            canvas.Restore();
        }

        // The outline stands in for an image that did not load and marks a selected image; its
        // stroke is at least 2 when selected, otherwise at least 1.
        if (bitmap is null || IsSelected)
        {
            var outline = CreatePaint(ignoreSelectionColor, dpiScale);
            outline.StrokeWidth = IsSelected ? MathF.Max(outline.StrokeWidth, 2f) : MathF.Max(outline.StrokeWidth, 1f);
            using var path = new SKPath();
            path.MoveTo(p0); path.LineTo(px); path.LineTo(toScreen(TopRight)); path.LineTo(py); path.Close();
            canvas.DrawPath(path, outline);
        }
    }

    public override bool HitTest(ScPoint worldPoint, float worldTolerance)
    {
        if (!TryGetLocalCoordinates(worldPoint, out var u, out var v)) return false;
        // Inside means u and v within 0 to 1, widened by worldTolerance added directly to those
        // fractions.
        return u >= -worldTolerance && u <= 1f + worldTolerance && v >= -worldTolerance && v <= 1f + worldTolerance;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        yield return InsertionPoint;
        yield return BottomRight;
        yield return TopRight;
        yield return TopLeft;
    }

    /// <summary>
    /// All four corners are used because a rotated or skewed image can extend beyond any two of
    /// them.
    /// </summary>
    public override SKRect GetBounds() => GetBoundingRect(new[] { InsertionPoint, BottomRight, TopRight, TopLeft });

    public override ScEntity Clone()
    {
        var copy = new ScRasterImage(SourceFilePath, InsertionPoint, WidthVector, HeightVector, LayerName, ColorName, LineTypeName, LineWeight, TransparencyPercent, ImageWidthPixels, ImageHeightPixels);
        CopyStateTo(copy);
        return copy;
    }

    public override void Translate(float x, float y) => Translate((double)x, (double)y);

    /// <summary>Translates the image placement without changing its source image reference.</summary>
    public override void Translate(double deltaX, double deltaY)
    {
        // Only the insertion point moves; the vectors are relative offsets and stay valid.
        InsertionPoint = InsertionPoint.Translate(deltaX, deltaY);
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint pivot, float degrees)
    {
        // Corners are computed from the old insertion point before it changes, then the vectors
        // are rebuilt from the rotated corners.
        var bottomRight = BottomRight.RotateAround(pivot, degrees);
        var topLeft = TopLeft.RotateAround(pivot, degrees);
        InsertionPoint = InsertionPoint.RotateAround(pivot, degrees);
        WidthVector = new ScPoint(bottomRight.X - InsertionPoint.X, bottomRight.Y - InsertionPoint.Y, 0f);
        HeightVector = new ScPoint(topLeft.X - InsertionPoint.X, topLeft.Y - InsertionPoint.Y, 0f);
        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint center, float factor) => ScaleAbout(center, (double)factor);

    /// <summary>Applies a uniform double-precision scale around a world pivot.</summary>
    public override void ScaleAbout(ScPoint center, double factor)
    {
        InsertionPoint = InsertionPoint.ScaleAround(center, factor);
        // Vectors are differences, so the scale centre cancels out and they simply scale by
        // factor.
        WidthVector = new ScPoint(WidthVector.PreciseX * factor, WidthVector.PreciseY * factor, 0d);
        HeightVector = new ScPoint(HeightVector.PreciseX * factor, HeightVector.PreciseY * factor, 0d);
        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint first, ScPoint second)
    {
        // All reflections are taken before any field changes because BottomRight and TopLeft
        // depend on InsertionPoint; the flipped winding gives a negative determinant, which
        // TryGetLocalCoordinates handles.
        var insertionPoint = ReflectPoint(InsertionPoint, first, second);
        var bottomRight = ReflectPoint(BottomRight, first, second);
        var topLeft = ReflectPoint(TopLeft, first, second);
        InsertionPoint = insertionPoint;
        WidthVector = new ScPoint(bottomRight.X - insertionPoint.X, bottomRight.Y - insertionPoint.Y, 0f);
        HeightVector = new ScPoint(topLeft.X - insertionPoint.X, topLeft.Y - insertionPoint.Y, 0f);
        NotifyGeometryChanged();
    }

    protected override void OnGeometryUpdated()
    {
        base.OnGeometryUpdated();
    }

    private SKBitmap? TryGetBitmap()
    {
        if (_bitmapLoadAttempted) return _bitmap;
        _bitmapLoadAttempted = true;
        // The flag is set first, so a blank path, missing file or decode exception leaves the
        // result null for the rest of the object's life.
        if (string.IsNullOrWhiteSpace(SourceFilePath) || !File.Exists(SourceFilePath)) return null;
        try
        {
            _bitmap = SKBitmap.Decode(SourceFilePath);
            if (_bitmap is not null)
            {
                // The decoded size overrides the stored pixel dimensions.
                ImageWidthPixels = _bitmap.Width;
                ImageHeightPixels = _bitmap.Height;
            }
        }
        catch
        {
            _bitmap = null;
        }

        return _bitmap;
    }

    private bool TryGetLocalCoordinates(ScPoint point, out float u, out float v)
    {
        var x = point.X - InsertionPoint.X;
        var y = point.Y - InsertionPoint.Y;
        // Cramer's rule on point − insertion = u·W + v·H; a near-zero determinant means parallel
        // or zero vectors, and no point counts as inside. Example: W (10,0), H (0,5), offset
        // (5,2.5) gives determinant 50 and u = v = 0.5.
        var determinant = WidthVector.X * HeightVector.Y - WidthVector.Y * HeightVector.X;
        if (MathF.Abs(determinant) < 0.000001f) { u = 0; v = 0; return false; }
        u = (x * HeightVector.Y - y * HeightVector.X) / determinant;
        v = (WidthVector.X * y - WidthVector.Y * x) / determinant;
        return true;
    }

    /// <summary>
    /// Maps 0 % to alpha 255 and 100 % to 0; e.g. 25 % gives round(0.75·255) = 191.
    /// </summary>
    private static byte ToAlpha(float transparencyPercent) => (byte)Math.Clamp(MathF.Round((1f - Math.Clamp(transparencyPercent, 0f, 100f) / 100f) * 255f), 0f, 255f);
}
