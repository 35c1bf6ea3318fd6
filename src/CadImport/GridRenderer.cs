/*
 * Draws a CAD view's background grid and a small origin-axis marker onto a SkiaSharp canvas.
 * DrawGrid maps the view's screen corners into world space, turns that rectangle into a range of
 * integer grid indices, and thins the lines so drawn neighbours stay at least four pixels apart.
 * Lines whose index is a multiple of MajorGridEvery use the major paint. DrawOriginAxes separately
 * draws a fixed-size marker at the world origin with localized labels. No state is kept between
 * calls.
 */
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace CadImport;

public sealed class GridRenderer
{
    private const float MinimumPhysicalSpacingPx = 4f;

    public void DrawGrid(SKCanvas canvas, ViewTransform transform, SKSize viewSize, GridSettings grid, bool dark)
    {
        if (!grid.GridEnabled || grid.GridXSpacing <= 0 || grid.GridYSpacing <= 0 || viewSize.Width <= 0 || viewSize.Height <= 0) return;
        var a = transform.ScreenToWorld(new SKPoint(0, 0));
        var b = transform.ScreenToWorld(new SKPoint(viewSize.Width, viewSize.Height));
        // The transform may flip Y, so min/max puts the two corners back into
        // left/right/bottom/top order.
        var left = Math.Min(a.PreciseX,b.PreciseX); var right=Math.Max(a.PreciseX,b.PreciseX); var bottom=Math.Min(a.PreciseY,b.PreciseY); var top=Math.Max(a.PreciseY,b.PreciseY);
        var dx=Math.Max(grid.GridXSpacing,.001); var dy=Math.Max(grid.GridYSpacing,.001);
        var screenSpacingX = dx * transform.PreciseZoomScale;
        var screenSpacingY = dy * transform.PreciseZoomScale;
        // A step of 0 means the spacing is not finite, and that axis gets no lines.
        var stepX = PhysicalSpacingStep(screenSpacingX);
        var stepY = PhysicalSpacingStep(screenSpacingY);
        using var minor=new SKPaint{Color=dark?new SKColor(26,31,36):new SKColor(232,237,242),IsAntialias=false,StrokeWidth=1,Style=SKPaintStyle.Stroke};
        using var major=new SKPaint{Color=dark?new SKColor(45,54,62):new SKColor(198,207,216),IsAntialias=false,StrokeWidth=1,Style=SKPaintStyle.Stroke};
        var maj = Math.Max(grid.MajorGridEvery,1);
        if (!TryWorldGridRange(left, right, dx, out var minXIndex, out var maxXIndex) ||
            !TryWorldGridRange(bottom, top, dy, out var minYIndex, out var maxYIndex))
            return;
        if (stepX > 0)
        {
            // Rounding the first index up to a multiple of the step keeps thinned lines anchored
            // to index 0, so they do not shift while panning.
            var startX = AlignIndex(minXIndex, stepX);
            for (long n=startX;n<=maxXIndex;n+=stepX)
            {
                // Major and minor lines are both tested against the same thinned indices, so with
                // step 3 and MajorGridEvery 5 the major paint appears only at multiples of 15.
                var isMajor = n % maj == 0;
                if (!grid.ShowMinorGrid && !isMajor) continue;
                // Only the screen X of the world point on the X axis is used; the line spans the
                // full view height.
                var x = transform.WorldToScreen(new ScPoint(n * dx, 0, 0)).X;
                canvas.DrawLine(x,0,x,viewSize.Height,isMajor?major:minor);
            }
        }
        if (stepY > 0)
        {
            var startY = AlignIndex(minYIndex, stepY);
            for (long n=startY;n<=maxYIndex;n+=stepY)
            {
                var isMajor = n % maj == 0;
                if (!grid.ShowMinorGrid && !isMajor) continue;
                var y = transform.WorldToScreen(new ScPoint(0, n * dy, 0)).Y;
                canvas.DrawLine(0,y,viewSize.Width,y,isMajor?major:minor);
            }
        }
    }

    /// <summary>
    /// Returns how many grid indices to advance per drawn line, or 0 to draw none; for example, 1.5
    /// px spacing gives ceil(4 / 1.5) = 3, so every third line is drawn.
    /// </summary>
    private static long PhysicalSpacingStep(double screenSpacingPx)
    {
        if (!double.IsFinite(screenSpacingPx) || screenSpacingPx <= 0) return 0;
        if (screenSpacingPx >= MinimumPhysicalSpacingPx) return 1;
        var step = Math.Ceiling(MinimumPhysicalSpacingPx / screenSpacingPx);
        // A ratio too large for a long gives 0, which skips the axis instead of overflowing the
        // cast.
        return step >= 1 && step <= long.MaxValue ? (long)step : 0;
    }

    private static long AlignIndex(long value, long step)
    {
        if (step <= 1) return value;
        var remainder = value % step;
        // C# remainders take the dividend's sign: value 7 with step 3 becomes 9, and value -7
        // (remainder -1) becomes -6.
        return remainder == 0 ? value : value + (remainder > 0 ? step - remainder : -remainder);
    }

    private static bool TryWorldGridRange(double minimum, double maximum, double spacing, out long minIndex, out long maxIndex)
    {
        minIndex = 0;
        maxIndex = 0;
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || !double.IsFinite(spacing) || spacing <= 0)
            return false;

        // Floor and ceiling widen the range to whole cells, so lines just outside a partly visible
        // cell are included; 2.5 to 7.2 with spacing 1 gives indices 2 to 8.
        var indexMin = Math.Floor(minimum / spacing);
        var indexMax = Math.Ceiling(maximum / spacing);
        // Indices beyond the long range make the method return false, and DrawGrid then draws no
        // grid.
        if (indexMin < long.MinValue || indexMin > long.MaxValue ||
            indexMax < long.MinValue || indexMax > long.MaxValue)
        {
            return false;
        }

        minIndex = (long)indexMin;
        maxIndex = (long)indexMax;
        return true;
    }

    public void DrawOriginAxes(SKCanvas canvas, ViewTransform transform, bool dark)
    {
        var o = transform.WorldToScreen(new ScPoint(0f,0f,0f));
        using var line = new SKPaint { Color = dark?SKColors.White:SKColors.Black, IsAntialias=true, StrokeWidth=1f, Style=SKPaintStyle.Stroke };
        using var xp = new SKPaint { Color=SKColors.Red, IsAntialias=true, StrokeWidth=2f, Style=SKPaintStyle.Stroke };
        using var yp = new SKPaint { Color=SKColors.Green, IsAntialias=true, StrokeWidth=2f, Style=SKPaintStyle.Stroke };
        using var text = new SKPaint { Color=dark?SKColors.White:SKColors.Black, IsAntialias=true, TextSize=11f, Style=SKPaintStyle.Fill };
        canvas.DrawLine(o.X-5,o.Y,o.X+5,o.Y,line); canvas.DrawLine(o.X,o.Y-5,o.X,o.Y+5,line);
        // Arm length and arrowheads are fixed in pixels; world +Y is drawn as screen up, which is
        // negative screen Y.
        var x=new SKPoint(o.X+42,o.Y); var y=new SKPoint(o.X,o.Y-42);
        canvas.DrawLine(o,x,xp); canvas.DrawLine(x.X,x.Y,x.X-6,x.Y-3,xp); canvas.DrawLine(x.X,x.Y,x.X-6,x.Y+3,xp);
        canvas.DrawLine(o,y,yp); canvas.DrawLine(y.X,y.Y,y.X-3,y.Y+6,yp); canvas.DrawLine(y.X,y.Y,y.X+3,y.Y+6,yp);
        canvas.DrawText(StringTable.CadAxisX(),x.X+5,x.Y+4,text); canvas.DrawText(StringTable.CadAxisY(),y.X+5,y.Y-4,text); canvas.DrawText(StringTable.AppAxisIcon(),o.X+6,o.Y-7,text);
    }
}
