// Stands in for the ACadSharp library's image exporter: draws the model space into a PNG or JPEG with SkiaSharp.
using System.Globalization;
using ACadSharp.Entities;
using CSMath;
using SkiaSharp;

namespace ACadSharp.Image;

public enum ImageExportFormat
{
    Png,
    Jpeg
}

public class ImageExporterConfiguration
{
    public int Width { get; set; } = 800;
    public int Height { get; set; } = 600;

    /// <summary>The margin in pixels around the drawing.</summary>
    public int Padding { get; private set; } = 10;

    public SixLabors.ImageSharp.Color BackgroundColor { get; set; } = SixLabors.ImageSharp.Color.White;
    public string FontFamilyName { get; set; } = "Arial";

    public void SetPadding(int padding) => Padding = Math.Max(0, padding);
}

/// <summary>
/// Draws lines, polylines, circles, arcs, points and text, exploding inserts, tables, hatch
/// boundaries and dimension blocks, fitted into the image. Colour 7 follows the background.
/// </summary>
public class ImageExporter
{
    private const int MaxDepth = 8;
    private readonly List<Entity> entities = new();

    public ImageExporterConfiguration Configuration { get; } = new();

    public void AddModelSpace(CadDocument document) => entities.AddRange(document.ModelSpace.Entities);

    public void Save(string path, ImageExportFormat format)
    {
        int width = Math.Max(1, Configuration.Width), height = Math.Max(1, Configuration.Height);
        var shapes = new List<Shape>();
        foreach (var entity in entities)
            Collect(entity, shapes, 0);

        var background = ToSkColor(Configuration.BackgroundColor);
        bool lightBackground = background.Red + background.Green + background.Blue > 3 * 128;
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        var canvas = surface.Canvas;
        canvas.Clear(background);

        var points = shapes.SelectMany(shape => shape.Extent).ToList();
        if (points.Count > 0)
        {
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            double pad = Configuration.Padding;
            double spanX = Math.Max(maxX - minX, 1e-9), spanY = Math.Max(maxY - minY, 1e-9);
            double scale = Math.Min(Math.Max(width - 2 * pad, 1) / spanX, Math.Max(height - 2 * pad, 1) / spanY);
            double offsetX = (width - spanX * scale) / 2, offsetY = (height - spanY * scale) / 2;
            SKPoint Map(XY p) => new((float)(offsetX + (p.X - minX) * scale), (float)(height - offsetY - (p.Y - minY) * scale));

            using var typeface = SKTypeface.FromFamilyName(Configuration.FontFamilyName) ?? SKTypeface.Default;
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Typeface = typeface };
            foreach (var shape in shapes)
            {
                paint.Color = ShapeColor(shape.Source, lightBackground);
                if (shape.Text is { } text)
                {
                    float size = (float)(shape.TextHeight * scale);
                    if (size < 1 || text.Length == 0)
                        continue;
                    paint.Style = SKPaintStyle.Fill;
                    paint.TextSize = size;
                    var at = Map(shape.Points[0]);
                    canvas.Save();
                    canvas.Translate(at.X, at.Y);
                    canvas.RotateDegrees((float)(-shape.Rotation * 180 / Math.PI));
                    float lineY = 0;
                    foreach (var line in text.Split('\n'))
                    {
                        canvas.DrawText(line, 0, lineY, paint);
                        lineY += size * 1.4f;
                    }

                    canvas.Restore();
                    paint.Style = SKPaintStyle.Stroke;
                }
                else if (shape.Points.Count == 1)
                {
                    canvas.DrawPoint(Map(shape.Points[0]), paint);
                }
                else
                {
                    using var outline = new SKPath();
                    outline.MoveTo(Map(shape.Points[0]));
                    foreach (var point in shape.Points.Skip(1))
                        outline.LineTo(Map(point));
                    canvas.DrawPath(outline, paint);
                }
            }
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(format == ImageExportFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 95);
        using var file = File.Create(path);
        data.SaveTo(file);
    }

    private static SKColor ToSkColor(SixLabors.ImageSharp.Color color)
    {
        string hex = color.ToHex();
        uint rgba = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new SKColor((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
    }

    private static SKColor ShapeColor(Entity entity, bool lightBackground)
    {
        var color = entity.Color.IsByLayer || entity.Color.IsByBlock ? entity.Layer?.Color ?? new Color(7) : entity.Color;
        if (!color.IsTrueColor && color.Index == 7)
            return lightBackground ? SKColors.Black : SKColors.White;
        return new SKColor(color.R, color.G, color.B);
    }

    private static void Collect(Entity entity, List<Shape> shapes, int depth)
    {
        if (entity.IsInvisible || depth > MaxDepth)
            return;
        switch (entity)
        {
            case Line line:
                shapes.Add(new Shape(entity, [Flat(line.StartPoint), Flat(line.EndPoint)]));
                break;
            case Entities.Point point:
                shapes.Add(new Shape(entity, [Flat(point.Location)]));
                break;
            case Arc arc:
                shapes.Add(new Shape(entity, ArcPoints(Flat(arc.Center), arc.Radius, arc.StartAngle, arc.EndAngle)));
                break;
            case Circle circle:
                shapes.Add(new Shape(entity, ArcPoints(Flat(circle.Center), circle.Radius, 0, 2 * Math.PI)));
                break;
            case LwPolyline polyline:
                shapes.Add(new Shape(entity, PolylinePoints(polyline.Vertices.Select(v => (v.Location, v.Bulge)).ToList(), polyline.IsClosed)));
                break;
            case Polyline2D polyline:
                shapes.Add(new Shape(entity, PolylinePoints(polyline.Vertices.Select(v => (Flat(v.Location), v.Bulge)).ToList(), polyline.IsClosed)));
                break;
            case TextEntity text:
                bool aligned = text.HorizontalAlignment != TextHorizontalAlignment.Left || text.VerticalAlignment != TextVerticalAlignmentType.Baseline;
                shapes.Add(Shape.ForText(entity, Flat(aligned ? text.AlignmentPoint : text.InsertPoint), text.Value, text.Height, text.Rotation));
                break;
            case MText mText:
                shapes.Add(Shape.ForText(entity, Flat(mText.InsertPoint), mText.PlainText, mText.Height, mText.Rotation));
                break;
            case Leader leader when leader.Vertices.Count >= 2:
                shapes.Add(new Shape(entity, leader.Vertices.Select(Flat).ToList()));
                break;
            case MultiLeader multiLeader:
                foreach (var line in multiLeader.ContextData.LeaderRoots.SelectMany(root => root.Lines).Where(line => line.Points.Count >= 2))
                    shapes.Add(new Shape(entity, line.Points.Select(Flat).ToList()));
                shapes.Add(Shape.ForText(entity, Flat(multiLeader.ContextData.TextLocation), MTextFormat.ToPlainText(multiLeader.ContextData.TextLabel),
                    multiLeader.ContextData.TextHeight, multiLeader.ContextData.TextRotation));
                break;
            case Insert insert:
                foreach (var child in insert.Explode())
                    Collect(child, shapes, depth + 1);
                break;
            case Hatch hatch:
                foreach (var child in hatch.Explode())
                    Collect(child, shapes, depth + 1);
                break;
            case Dimension { Block: { } block } dimension:
                foreach (var child in new Insert(block) { Layer = dimension.Layer, Color = dimension.Color }.Explode())
                    Collect(child, shapes, depth + 1);
                break;
        }
    }

    private static XY Flat(XYZ point) => new(point.X, point.Y);

    private static List<XY> ArcPoints(XY center, double radius, double start, double end)
    {
        while (end <= start)
            end += 2 * Math.PI;
        int steps = Math.Clamp((int)((end - start) / (Math.PI / 32)), 4, 128);
        return Enumerable.Range(0, steps + 1)
            .Select(i => start + (end - start) * i / steps)
            .Select(a => new XY(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a)))
            .ToList();
    }

    /// <summary>The outline with bulged segments drawn as arcs.</summary>
    private static List<XY> PolylinePoints(List<(XY Point, double Bulge)> vertices, bool closed)
    {
        var result = new List<XY>();
        int segments = closed ? vertices.Count : vertices.Count - 1;
        if (vertices.Count > 0)
            result.Add(vertices[0].Point);
        for (int i = 0; i < segments; i++)
        {
            var (a, bulge) = vertices[i];
            var b = vertices[(i + 1) % vertices.Count].Point;
            if (Math.Abs(bulge) > 1e-9)
            {
                double chord = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                double sweep = 4 * Math.Atan(bulge);
                double radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
                double chordAngle = Math.Atan2(b.Y - a.Y, b.X - a.X);
                double toCenter = chordAngle + Math.Sign(bulge) * (Math.PI / 2 - Math.Abs(sweep) / 2);
                var center = new XY(a.X + radius * Math.Cos(toCenter), a.Y + radius * Math.Sin(toCenter));
                double startAngle = Math.Atan2(a.Y - center.Y, a.X - center.X);
                for (int s = 1; s <= 16; s++)
                {
                    double angle = startAngle + sweep * s / 16;
                    result.Add(new XY(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
                }
            }
            else
            {
                result.Add(b);
            }
        }

        return result;
    }

    private sealed class Shape(Entity source, List<XY> points)
    {
        public Entity Source { get; } = source;
        public List<XY> Points { get; } = points;
        public string? Text { get; private init; }
        public double TextHeight { get; private init; }
        public double Rotation { get; private init; }

        /// <summary>The points the drawing must show: a text counts by its rough box.</summary>
        public IEnumerable<XY> Extent => Text is null
            ? Points
            : [Points[0], new XY(Points[0].X + Text.Split('\n').Max(line => line.Length) * TextHeight * 0.7 * Math.Cos(Rotation),
                Points[0].Y + Text.Split('\n').Max(line => line.Length) * TextHeight * 0.7 * Math.Sin(Rotation))];

        public static Shape ForText(Entity source, XY at, string text, double height, double rotation)
            => new(source, [at]) { Text = text, TextHeight = height, Rotation = rotation };
    }
}
