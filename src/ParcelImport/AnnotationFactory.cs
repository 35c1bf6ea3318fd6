/*
 * Builds drawing annotations: a line of given length running from a start point toward a second
 * point, and a multiline text label whose width follows its height.
 */
using Localization;
using GalriNor.App.CAD.Entities;

namespace ParcelImport;

/// <summary>
/// Creates helper lines and text labels for parcel drawings.
/// </summary>
public sealed class AnnotationFactory
{
    public ScLine CreateOffsetLine(ScPoint start, ScPoint direction, double length)
    {
        var delta = (X: (double)(direction.X - start.X), Y: (double)(direction.Y - start.Y));
        double raw = System.Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
        // Coincident points would give a zero divisor in the normalisation below, so the line then
        // points along +X instead.
        if (raw <= 0.0)
        {
            raw = 1.0;
            delta = (1, 0);
        }
        var end = new ScPoint((float)(start.X + delta.X / raw * length), (float)(start.Y + delta.Y / raw * length));
        return new ScLine(start, end, "#F2C72E", "#337EB3", StringTable.bhJ(), -1f);
    }

    public ScMText CreateLabel(ScPoint insertPoint, string content, float height)
    {
        // Width is 18 times the height, e.g. height 2.5 gives width 45.
        return new ScMText(insertPoint, content, height, height * 18, "DEFAULT", "#337EB3", "#337EB3", -1);
    }
}
