using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Plotting;

namespace Workflows;

/// <summary>
/// Provides shared paper, margin, fit, and model-to-paper transform metrics.
/// </summary>
public static class PlotLayout
{
    /// <summary>
    /// PDF points per millimeter.
    /// </summary>
    public const double MillimetersToPoints = 2.834645669291339;

    /// <summary>
    /// Standard plot margin in millimeters.
    /// </summary>
    public const float InsetMargin = 8f;

    /// <summary>
    /// Calculates the plot area after applying a symmetric margin.
    /// </summary>
    /// <param name="paperBounds">Printable paper bounds.</param>
    /// <param name="marginPoints">PDF points per millimeter.</param>
    /// <returns>Plot area rectangle.</returns>
    public static SkiaSharp.SKRect Inset(SkiaSharp.SKRect paperBounds, float marginPoints)
    {
        // The parameter holds points per millimeter, so with the 8 mm margin and 2.8346 points per
        // mm the inset is about 22.68 points per side.
        float maximumMargin = InsetMargin * marginPoints;

        // Right and bottom are clamped to left and top, so paper narrower than twice the margin
        // gives a zero-size area instead of an inverted one.
        return new SkiaSharp.SKRect(
            paperBounds.Left + maximumMargin,
            paperBounds.Top + maximumMargin,
            MathF.Max(paperBounds.Left + maximumMargin, paperBounds.Right - maximumMargin),
            MathF.Max(paperBounds.Top + maximumMargin, paperBounds.Bottom - maximumMargin));
    }

    /// <summary>
    /// Creates the shared model-to-paper transform for preview and PDF output.
    /// </summary>
    /// <param name="settings">Plot settings.</param>
    /// <param name="plotArea">Plot area rectangle.</param>
    /// <param name="contentBounds">Model content bounds.</param>
    /// <param name="pointsPerMillimeter">PDF points per millimeter.</param>
    /// <returns>Configured transform.</returns>
    public static ViewTransform ComputeTransform(
        PlotSettings settings,
        SkiaSharp.SKRect plotArea,
        SkiaSharp.SKRect contentBounds,
        float pointsPerMillimeter)
    {
        // Offsets are stored in millimeters and converted to points here before being added to the
        // translation.
        float scale = CalculateScale(settings, plotArea, contentBounds, pointsPerMillimeter);
        float offsetXMillimeters = (float)(settings.OffsetXMillimeters * pointsPerMillimeter);
        float offsetYMillimeters = (float)(settings.OffsetYMillimeters * pointsPerMillimeter);

        float translationX;
        float translationY;

        // Fit-to-paper always centers the content, even when CenterPlot is off.
        if (settings.CenterPlot || settings.FitToPaper)
        {
            float contentCenterX = (contentBounds.Left + contentBounds.Right) / 2f;
            float contentCenterY = (contentBounds.Top + contentBounds.Bottom) / 2f;

            translationX = plotArea.MidX - (contentCenterX * scale) + offsetXMillimeters;
            // X offset is added while Y offset is subtracted, and model Y is added rather than
            // subtracted, so the Y axis runs opposite to X in this placement.
            translationY = plotArea.MidY + (contentCenterY * scale) - offsetYMillimeters;
        }
        else
        {
            // Without centering, the content's left edge and Top value are pinned to the plot
            // area's left and bottom edges.
            translationX = plotArea.Left - (contentBounds.Left * scale) + offsetXMillimeters;
            translationY = plotArea.Bottom + (contentBounds.Top * scale) - offsetYMillimeters;
        }

        ViewTransform transform = new();
        transform.SetView(scale, translationX, translationY);
        return transform;
    }

    /// <summary>
    /// Converts model bounds to a paper-space rectangle.
    /// </summary>
    /// <param name="plateTransform">Configured plate transform.</param>
    /// <param name="modelBounds">Model bounds.</param>
    /// <returns>Paper-space rectangle.</returns>
    public static SkiaSharp.SKRect TransformRect(
        ViewTransform plateTransform,
        SkiaSharp.SKRect modelBounds)
    {
        // Two opposite corners are mapped and then reordered, because the transform can swap which
        // corner ends up above.
        SkiaSharp.SKPoint first = plateTransform.WorldToScreen(new ScPoint(modelBounds.Left, modelBounds.Top, 0f));

        SkiaSharp.SKPoint second = plateTransform.WorldToScreen(new ScPoint(
            modelBounds.Right,
            modelBounds.Bottom,
            0f));

        return new SkiaSharp.SKRect(
            MathF.Min(first.X, second.X),
            MathF.Min(first.Y, second.Y),
            MathF.Max(first.X, second.X),
            MathF.Max(first.Y, second.Y));
    }

    private static float CalculateScale(
        PlotSettings settings,
        SkiaSharp.SKRect plotArea,
        SkiaSharp.SKRect contentBounds,
        float pointsPerMillimeter)
    {
        if (settings.FitToPaper)
        {
            // Width and height are floored at 0.001 so a flat content line does not divide by
            // zero.
            float horizontalScale = plotArea.Width / MathF.Max(contentBounds.Width, 0.001f);
            float verticalScale = plotArea.Height / MathF.Max(contentBounds.Height, 0.001f);

            // The smaller ratio keeps the whole content inside the plot area; the floor keeps the
            // scale positive.
            return MathF.Max(MathF.Min(horizontalScale, verticalScale), 0.0000001f);
        }

        // Both units are floored at 0.001, so zero or negative settings still give a finite
        // positive scale.
        double paperUnits = Math.Max(settings.PaperUnits, 0.001);
        double modelUnits = Math.Max(settings.ModelUnits, 0.001);
        double paperUnitInPoints = settings.PaperUnitName.Equals("in", StringComparison.OrdinalIgnoreCase)
            || settings.PaperUnitName.Equals("Inches", StringComparison.OrdinalIgnoreCase)
            ? paperUnits * 25.4d
            : paperUnits;

        // The result is floored so the transform never receives a zero or negative scale.
        return (float)Math.Max((paperUnitInPoints * pointsPerMillimeter) / modelUnits, 0.0000001f);
    }
}
