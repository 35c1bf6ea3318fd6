/*
 * Immutable survey point taken from a drawing, holding its number, its coordinates and the handle
 * of the entity it came from.
 */
namespace App.LotAdjustment;
public sealed record DrawingSurveyPoint
{
    /// <summary>
    /// Positional order is Easting then Northing, so construction and deconstruction must pass X
    /// before Y.
    /// </summary>
    public DrawingSurveyPoint(int PointNumber, double Easting, double Northing, string Handle)
    {
        this.PointNumber = PointNumber;
        this.Easting = Easting;
        this.Northing = Northing;
        this.Handle = Handle;
    }

    public int PointNumber { get; init; }

    public double Easting { get; init; }

    public double Northing { get; init; }

    public string Handle { get; init; }

    public void Deconstruct(out int PointNumber, out double Easting, out double Northing, out string Handle)
    {
        PointNumber = this.PointNumber;
        Easting = this.Easting;
        Northing = this.Northing;
        Handle = this.Handle;
    }
}
