using CadImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Plotting;

namespace Workflows;

/// <summary>
/// Geometry helpers that resolve the model area to plot.
/// </summary>
public static class PlotGeometry
{
    /// <summary>
    /// Rectangles whose width or height are not above this value count as degenerate and are
    /// rejected.
    /// </summary>
    private const float MinimumExtent = 0.0001f;

    /// <summary>
    /// Creates a model bounds rectangle from a start and end point.
    /// </summary>
    /// <param name="startPoint">First point in model space.</param>
    /// <param name="endPoint">Second point in model space.</param>
    /// <param name="bounds">Generated rectangle.</param>
    /// <returns><see langword="true"/> when the rectangle is valid; otherwise; <see langword="false"/>.</returns>
    public static bool TryCreateRect(
        ScPoint startPoint,
        ScPoint endPoint,
        out SKRect bounds)
    {
        // Corners are normalized, so a window dragged in any direction gives the same rectangle;
        // bounds is set even when the result is false.
        bounds = new SKRect(
            MathF.Min(startPoint.X, endPoint.X),
            MathF.Min(startPoint.Y, endPoint.Y),
            MathF.Max(startPoint.X, endPoint.X),
            MathF.Max(startPoint.Y, endPoint.Y));

        return bounds.Width > MinimumExtent && bounds.Height > MinimumExtent;
    }

    /// <summary>
    /// Gets the content bounds used for fit/scale calculations.
    /// </summary>
    /// <param name="plate">Source plate.</param>
    /// <param name="settings">Plot settings.</param>
    /// <param name="entities">CAD entities.</param>
    /// <returns>Bounds rectangle, or <see langword="null"/> when no bounds are available.</returns>
    public static SKRect? ResolvePlotWindow(
        CadDrawing plate,
        PlotSettings settings,
        IReadOnlyList<ScEntity> entities)
    {
        // In window mode an invalid window yields null instead of falling back to the drawing
        // extents.
        if (settings.PlotArea.Equals("window", StringComparison.OrdinalIgnoreCase))
        {
            return IsValidRect(settings.PlotWindow)
                ? settings.PlotWindow
                : null;
        }

        // View mode falls back to entity or selection bounds when the display window is missing or
        // degenerate.
        if (settings.PlotArea.Equals("view", StringComparison.OrdinalIgnoreCase)
            && IsValidRect(settings.DisplayWindow))
        {
            return settings.DisplayWindow;
        }

        // CalculateEntityBounds reads entities[0], so this count check must stay in front of it.
        if (entities.Count > 0)
        {
            return CalculateEntityBounds(entities);
        }

        return plate.GetSelectionBounds();
    }

    /// <summary>
    /// Determines whether nullable bounds are usable.
    /// </summary>
    /// <param name="bounds">Optional bounds.</param>
    /// <returns><see langword="true"/> when bounds are valid; otherwise; <see langword="false"/>.</returns>
    public static bool IsValidRect(SKRect? bounds)
    {
        return bounds is { Width: > MinimumExtent, Height: > MinimumExtent };
    }

    /// <summary>
    /// Calculates CAD-entity bounds in model space.
    /// </summary>
    /// <param name="entities">CAD entities.</param>
    /// <returns>Bounding rectangle.</returns>
    private static SKRect CalculateEntityBounds(IReadOnlyList<ScEntity> entities)
    {
        // The first entity seeds the union; starting from an empty rectangle would pull the bounds
        // toward the origin.
        SKRect bounds = entities[0].GetCachedBounds();

        for (int index = 1; index < entities.Count; index++)
        {
            bounds.Union(entities[index].GetCachedBounds());
        }

        return bounds;
    }
}
