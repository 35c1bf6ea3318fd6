/*
 * Draws a triangulated terrain surface onto a SkiaSharp canvas as a rotated and tilted parallel
 * projection, with no perspective. Render clears the canvas and computes one pixel scale from the
 * mesh bounds, the view size and the zoom. It then draws enabled layers in a fixed order:
 * depth-sorted shaded triangles, breaklines and boundaries, contours, points, and finally the
 * surface label. Each later layer paints over the earlier ones. Every layer projects through
 * ProjectPoint with the same bounds, camera, size and scale, so all layers line up on screen.
 */
using SkiaSharp;
using GalriNor.App.Models.Survey;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriNor.App.Services.Terrain
{
    /// <summary>
    /// Has no fields; each Render call creates and disposes its own paints and paths.
    /// </summary>
    public sealed class TinView3dRenderer
    {
        public void Render(
            SKCanvas canvas,
            ViewTin3dScene scene,
            TinView3dCamera camera,
            SKSize size,
            TinView3dRenderStyle style)
        {
            // The canvas is cleared first so nothing from an earlier frame shows through the
            // semi-transparent triangles.
            canvas.Clear(style.Background);

            var mesh = scene.RenderMesh;
            // With no triangles, only the message is drawn and the method returns, so breaklines,
            // contours and points are skipped even when the mesh holds them.
            if (mesh.Triangles.Count == 0)
            {
                DrawCenteredMessage(canvas, TinView3dTexts.AcadLoc0("259e8847"), size, style.Text);
                return;
            }

            var bounds = mesh.Bounds;
            // The scale is computed once per frame and shared by every layer, so all projected
            // geometry uses the same pixels-per-unit.
            var baseScale = ComputeBaseScale(bounds, size, camera.Zoom);

            if (style.ShowTriangles)
            {
                // Triangles are sorted by ascending average depth and drawn in that order, so
                // where two overlap the one with the larger depth covers the other. ToList sorts
                // them fully before any drawing starts.
                var filled = mesh.Triangles
                    .Select(triangle => ProjectTriangle(triangle, scene.Exaggeration, bounds, camera, size, baseScale))
                    .OrderBy(triangle => triangle.Depth)
                    .ToList();

                // One fill paint and one edge paint are reused for all triangles; only the fill
                // color changes per triangle.
                using var fill = new SKPaint
                {
                    Color = style.Surface.WithAlpha(110),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill
                };
                using var edge = new SKPaint
                {
                    Color = style.Mesh,
                    IsAntialias = true,
                    StrokeWidth = 1.1f,
                    Style = SKPaintStyle.Stroke
                };

                foreach (var triangle in filled)
                {
                    using var path = new SKPath();
                    path.MoveTo(triangle.VertexA);
                    path.LineTo(triangle.VertexB);
                    path.LineTo(triangle.VertexC);
                    path.Close();
                    // Each triangle gets its own shaded color at alpha 120. For example, a surface
                    // of (200,100,50) with shade 0.5 becomes (100,50,25), and a shade of 2.0 is
                    // clamped to 1.15, giving (230,115,57).
                    fill.Color = ShadeColor(style.Surface, triangle.Shade).WithAlpha(120);
                    canvas.DrawPath(path, fill);
                    // The outline is drawn after its own fill so the fill does not hide it, but
                    // triangles drawn later can still cover it.
                    canvas.DrawPath(path, edge);
                }
            }

            if (style.ShowBreaklines)
            {
                DrawPolylines(canvas, scene, bounds, camera, size, baseScale, style);
            }

            if (style.ShowContours)
            {
                DrawContours(canvas, scene, bounds, camera, size, baseScale, style);
            }

            if (style.ShowPoints)
            {
                DrawPoints(canvas, scene, bounds, camera, size, baseScale, style);
            }

            DrawSurfaceLabel(canvas, scene, size, style.Text);
        }

        private static void DrawPolylines(
            SKCanvas canvas,
            ViewTin3dScene scene,
            ViewTin3dBounds bounds,
            TinView3dCamera camera,
            SKSize size,
            double baseScale,
            TinView3dRenderStyle style)
        {
            // Breaklines use the text color at width 2. Boundaries are drawn afterwards in the
            // mesh color at width 2.4, so they sit on top.
            using var paint = new SKPaint
            {
                Color = style.Text.WithAlpha(230),
                IsAntialias = true,
                StrokeWidth = 2,
                Style = SKPaintStyle.Stroke
            };

            foreach (var polyline in scene.RenderMesh.Breaklines)
            {
                DrawPolyline(canvas, polyline.Points, polyline.Closed, scene.Exaggeration, bounds, camera, size, baseScale, paint);
            }

            using var boundsPaint = new SKPaint
            {
                Color = style.Mesh.WithAlpha(240),
                IsAntialias = true,
                StrokeWidth = 2.4f,
                Style = SKPaintStyle.Stroke
            };

            foreach (var polyline in scene.RenderMesh.Boundaries)
            {
                DrawPolyline(canvas, polyline.Points, polyline.Closed, scene.Exaggeration, bounds, camera, size, baseScale, boundsPaint);
            }
        }

        private static void DrawContours(
            SKCanvas canvas,
            ViewTin3dScene scene,
            ViewTin3dBounds bounds,
            TinView3dCamera camera,
            SKSize size,
            double baseScale,
            TinView3dRenderStyle style)
        {
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke
            };

            foreach (var contour in scene.RenderMesh.Contours)
            {
                // Major contours use the text color and a thicker stroke so they stand out from
                // the lighter, thinner minor ones.
                paint.Color = contour.IsMajor
                    ? style.Text.WithAlpha(210)
                    : style.Mesh.WithAlpha(175);
                paint.StrokeWidth = contour.IsMajor ? 1.7f : 1f;
                DrawPolyline(canvas, contour.Points, contour.Closed, scene.Exaggeration, bounds, camera, size, baseScale, paint);
            }
        }

        private static void DrawPoints(
            SKCanvas canvas,
            ViewTin3dScene scene,
            ViewTin3dBounds bounds,
            TinView3dCamera camera,
            SKSize size,
            double baseScale,
            TinView3dRenderStyle style)
        {
            using var paint = new SKPaint
            {
                Color = style.Text.WithAlpha(230),
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };

            var points = scene.RenderMesh.Points;
            // Above 5000 points the dots shrink to radius 1.2 to limit clutter; exactly 5000
            // points still use radius 2.
            var radius = points.Count > 5000 ? 1.2f : 2f;
            foreach (var point in points)
            {
                var projected = ProjectPoint(point, scene.Exaggeration, bounds, camera, size, baseScale);
                canvas.DrawCircle(projected.Point, radius, paint);
            }
        }

        private static void DrawPolyline(
            SKCanvas canvas,
            IReadOnlyList<TinPoint> points,
            bool closed,
            double exaggeration,
            ViewTin3dBounds bounds,
            TinView3dCamera camera,
            SKSize size,
            double baseScale,
            SKPaint paint)
        {
            // Fewer than two points cannot form a segment, so nothing is drawn.
            if (points.Count < 2)
            {
                return;
            }

            using var path = new SKPath();
            var first = ProjectPoint(points[0], exaggeration, bounds, camera, size, baseScale);
            path.MoveTo(first.Point);
            for (var i = 1; i < points.Count; i++)
            {
                var projected = ProjectPoint(points[i], exaggeration, bounds, camera, size, baseScale);
                path.LineTo(projected.Point);
            }

            // Closing adds the segment from the last point back to the first.
            if (closed)
            {
                path.Close();
            }

            canvas.DrawPath(path, paint);
        }

        private static ProjectedTriangle ProjectTriangle(
            ViewTin3dTriangleMeshItem triangle,
            double exaggeration,
            ViewTin3dBounds bounds,
            TinView3dCamera camera,
            SKSize size,
            double baseScale)
        {
            var a = ProjectPoint(triangle.FirstPoint, exaggeration, bounds, camera, size, baseScale);
            var b = ProjectPoint(triangle.SecondPoint, exaggeration, bounds, camera, size, baseScale);
            var c = ProjectPoint(triangle.ThirdPoint, exaggeration, bounds, camera, size, baseScale);
            // The triangle's depth is the mean of its three vertex depths, and it is used only for
            // sorting. The shade is passed through unchanged from the mesh item.
            return new ProjectedTriangle(a.Point, b.Point, c.Point, (a.Depth + b.Depth + c.Depth) / 3.0, triangle.Shade);
        }

        private static ProjectedPoint ProjectPoint(
            TinPoint point,
            double exaggeration,
            ViewTin3dBounds bounds,
            TinView3dCamera camera,
            SKSize size,
            double baseScale)
        {
            // Coordinates are made relative to the bounds center, so rotation and tilt pivot about
            // the middle of the data. Only Z is multiplied by the exaggeration.
            var x = point.X - bounds.CenterX;
            var y = point.Y - bounds.CenterY;
            var z = (point.Z - bounds.CenterZ) * exaggeration;

            var azimuth = camera.AzimuthDegrees * Math.PI / 180.0;
            var cosAzimuth = Math.Cos(azimuth);
            var sinAzimuth = Math.Sin(azimuth);
            // This rotates about the vertical axis by the azimuth. At 90 degrees, cos is 0 and sin
            // is 1, so rotatedX becomes -y and rotatedY becomes x.
            var rotatedX = x * cosAzimuth - y * sinAzimuth;
            var rotatedY = x * sinAzimuth + y * cosAzimuth;

            var elevation = camera.ElevationDegrees * Math.PI / 180.0;
            var cosElevation = Math.Cos(elevation);
            var sinElevation = Math.Sin(elevation);
            // This tilts about the screen's horizontal axis. At elevation 0 the screen Y is
            // rotatedY and Z adds nothing, giving a plan view with depth equal to z. At 90 degrees
            // the screen Y is z and depth is -rotatedY, giving a side view.
            var tiltedScreenY = rotatedY * cosElevation + z * sinElevation;
            var depth = z * cosElevation - rotatedY * sinElevation;

            // Pan is added in pixels after scaling. Screen Y subtracts the tilted value because
            // SkiaSharp's Y axis grows downward.
            var screenX = (float)(size.Width / 2.0 + camera.PanX + rotatedX * baseScale);
            var screenY = (float)(size.Height / 2.0 + camera.PanY - tiltedScreenY * baseScale);
            return new ProjectedPoint(new SKPoint(screenX, screenY), depth);
        }

        private static double ComputeBaseScale(ViewTin3dBounds bounds, SKSize size, double zoom)
        {
            // The largest of the three bounds extents sets the span, and a zero or negative span
            // falls back to 1 so the division never fails.
            var span = Math.Max(bounds.Width, bounds.Height);
            span = Math.Max(span, bounds.Depth);
            if (span <= 0)
            {
                span = 1;
            }

            // This keeps a 48-pixel margin, 24 on each side, and never goes below 1. For example,
            // an 800x600 view with span 200 and zoom 1 gives (600-48)/200 = 2.76 pixels per unit.
            // Zoom is floored at 0.05.
            var plotSize = Math.Max(Math.Min(size.Width, size.Height) - 48.0, 1.0);
            return plotSize / span * Math.Max(zoom, 0.05);
        }

        private static void DrawSurfaceLabel(SKCanvas canvas, ViewTin3dScene scene, SKSize size, SKColor textColor)
        {
            // When SurfaceLabel is null, empty or whitespace, the surface's Name is shown instead.
            var label = string.IsNullOrWhiteSpace(scene.SurfaceLabel) ? scene.Surface.Name : scene.SurfaceLabel;
            using var paint = new SKPaint
            {
                Color = textColor,
                IsAntialias = true,
                TextSize = 13,
                Typeface = SKTypeface.FromFamilyName(TinView3dTexts.AcadLoc0("1062c664"))
            };
            // The text baseline sits 12 pixels from the left edge and 14 pixels above the bottom.
            canvas.DrawText(label, 12, size.Height - 14, paint);
        }

        private static void DrawCenteredMessage(SKCanvas canvas, string text, SKSize size, SKColor color)
        {
            using var paint = new SKPaint
            {
                Color = color,
                IsAntialias = true,
                TextSize = 13,
                TextAlign = SKTextAlign.Center,
                Typeface = SKTypeface.FromFamilyName(TinView3dTexts.AcadLoc0("1062c664"))
            };
            // TextAlign.Center centers the text horizontally on the midpoint; the vertical
            // coordinate is the baseline, placed at half the height.
            canvas.DrawText(text, size.Width / 2, size.Height / 2, paint);
        }

        private static SKColor ShadeColor(SKColor color, double shade)
        {
            // The shade is clamped to 0.35–1.15, so faces never turn black and brighten by at most
            // 15 percent. The per-channel clamp keeps each result within byte range.
            var clamped = Math.Clamp(shade, 0.35, 1.15);
            return new SKColor(
                (byte)Math.Clamp(color.Red * clamped, 0, 255),
                (byte)Math.Clamp(color.Green * clamped, 0, 255),
                (byte)Math.Clamp(color.Blue * clamped, 0, 255),
                color.Alpha);
        }

        /// <summary>
        /// Pairs a screen position with its depth along the view direction, used to sort triangles.
        /// </summary>
        private readonly record struct ProjectedPoint(SKPoint Point, double Depth);

        private readonly record struct ProjectedTriangle(
            SKPoint VertexA,
            SKPoint VertexB,
            SKPoint VertexC,
            double Depth,
            double Shade);
    }
}
