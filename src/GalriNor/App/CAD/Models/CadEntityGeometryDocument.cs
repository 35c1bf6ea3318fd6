/*
 * Carries the geometry and appearance of one drawing entity as a flat set of optional fields, and
 * each entity kind fills only some of them. The fields cover line endpoints, point settings,
 * polyline vertices with widths and bulges, circle and ellipse radii, direction and angles, text
 * and multiline text formatting, block references with attributes, a terrain surface, and image
 * placement. Nullable values and strings left unset are null, so a reader must check them before
 * use.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.CAD.Models;

public sealed class CadEntityGeometryDocument
{
    public ScPoint? Start { get; set; }

    public ScPoint? End { get; set; }

    public float? ArrowSize { get; set; }

    public ScPoint? Position { get; set; }

    public double? PointElevation { get; set; }

    public string PointStyleName { get; set; }

    public float? PointSize { get; set; }

    public bool? PointSizeIsScreenRelative { get; set; }

    /// <summary>
    /// Vertices, BoundaryVertices, SegmentWidths and Bulges have no initializer and are null on a
    /// new instance. ParagraphFormats and Attributes differ, because they start as empty lists.
    /// </summary>
    public List<ScPoint> Vertices { get; set; }

    public List<ScPoint> BoundaryVertices { get; set; }

    public bool IsClosed { get; set; }

    public float? ConstantWidth { get; set; }

    public List<float> SegmentWidths { get; set; }

    public List<float> Bulges { get; set; }

    public ScPoint? Center { get; set; }

    public float? Radius { get; set; }

    public float? InnerRadius { get; set; }

    public float? OuterRadius { get; set; }

    public float? MajorRadius { get; set; }

    public float? MinorRadius { get; set; }

    /// <summary>
    /// Without a stored value the direction is (1, 0), the positive X axis. DirectionX and
    /// DirectionY are plain floats, so they can't mark a missing value the way the nullable fields
    /// do.
    /// </summary>
    public float DirectionX { get; set; } = 1f;

    public float DirectionY { get; set; }

    public bool IsRay { get; set; }

    public string PatternName { get; set; }

    public float? StartAngleDegrees { get; set; }

    public float? SweepAngleDegrees { get; set; }

    public ScPoint? InsertionPoint { get; set; }

    public string Text { get; set; }

    public float? Height { get; set; }

    public float? RotationDegrees { get; set; }

    public string StyleName { get; set; }

    public string FontName { get; set; }

    public string FontStyle { get; set; }

    public float? WidthFactor { get; set; }

    public float? Width { get; set; }

    public float? ObliqueAngle { get; set; }

    public bool? IsUpsideDown { get; set; }

    public bool? IsBackwards { get; set; }

    public string HorizontalJustification { get; set; }

    public string VerticalJustification { get; set; }

    public string AttachmentPoint { get; set; }

    public List<CadMTextParagraphFormat> ParagraphFormats { get; set; } = new();

    public string BlockName { get; set; }

    public float? ScaleX { get; set; }

    public float? ScaleY { get; set; }

    public List<CadBlockAttributeReferenceDocument> Attributes { get; set; } = new();

    public TinSurface? TinSurface { get; set; }

    public string SourceFilePath { get; set; }

    public ScPoint? WidthVector { get; set; }

    public ScPoint? HeightVector { get; set; }

    public int? ImageWidthPixels { get; set; }

    public int? ImageHeightPixels { get; set; }

    public float? TransparencyPercent { get; set; }
}
