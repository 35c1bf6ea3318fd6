/*
 * Positions a floating element inside a container. Positions are remembered per key and always
 * clamped so the element and its margins stay inside. ResolvePoint returns the stored position
 * when there is one, otherwise a spot centred horizontally at the top margin. Store saves a
 * clamped position for later calls.
 */
namespace Alignment;

public sealed class AnchorLayoutEngine
{
    /// <summary>
    /// Keys are compared ordinally and ignore case, so "Panel" and "panel" share one slot.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Avalonia.Point> storedPositions = new System.Collections.Generic.Dictionary<string, Avalonia.Point>((System.Collections.Generic.IEqualityComparer<string>)System.StringComparer.OrdinalIgnoreCase);

    public Avalonia.Point ResolvePoint(string key, Avalonia.Size containerSize, Avalonia.Size elementSize, Avalonia.Thickness margin)
    {
        Avalonia.Point stored;
        if (!string.IsNullOrWhiteSpace(key) && storedPositions.TryGetValue(key, out stored))
        {
            // Stored points are clamped again because the container or element may have changed
            // size since Store.
            return this.ClampToBounds(stored, containerSize, elementSize, margin);
        }
        // Example: container width 800, element width 200 and left margin 10 give x = max(10, 300)
        // = 300.
        double x = System.Math.Max(margin.Left, (containerSize.Width - elementSize.Width) / 2d);
        double y = margin.Top;
        return this.ClampToBounds(new Avalonia.Point(x, y), containerSize, elementSize, margin);
    }

    public void Store(string key, Avalonia.Point position, Avalonia.Size containerSize, Avalonia.Size elementSize, Avalonia.Thickness margin)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        storedPositions[key] = this.ClampToBounds(position, containerSize, elementSize, margin);
    }

    public Avalonia.Point ClampToBounds(Avalonia.Point position, Avalonia.Size containerSize, Avalonia.Size elementSize, Avalonia.Thickness margin)
    {
        double minX = margin.Left;
        double minY = margin.Top;
        // When element plus margins is wider than the container, max is raised to min so
        // Math.Clamp gets a valid range. Width 100, element 120 and margins of 10 give maxX = 10,
        // which pins x to the left margin.
        double maxX = System.Math.Max(minX, containerSize.Width - elementSize.Width - margin.Right);
        double maxY = System.Math.Max(minY, containerSize.Height - elementSize.Height - margin.Bottom);
        return new Avalonia.Point(System.Math.Clamp(position.X, minX, maxX), System.Math.Clamp(position.Y, minY, maxY));
    }

    public bool Contains(string key)
    {
        return !string.IsNullOrWhiteSpace(key) && storedPositions.ContainsKey(key);
    }
}
