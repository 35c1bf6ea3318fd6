/*
 * A settable X, Y pair; the parameterless constructor leaves both at zero.
 */
namespace GalriNor.App.Models.Gnss;

public sealed class GnssPlotPoint
{
    public GnssPlotPoint()
    {
    }

    public GnssPlotPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; set; }

    public double Y { get; set; }
}
