namespace App.LotAdjustment;
/// <summary>
/// Northing comes before Easting, the reverse of DrawingSurveyPoint, so swapped positional arguments
/// transpose coordinates without error.
/// </summary>
public sealed record CsvPoint
{
    public CsvPoint(int PointNumber, double Northing, double Easting, string CsvLine)
    {
        this.PointNumber = PointNumber;
        this.Northing = Northing;
        this.Easting = Easting;
        this.CsvLine = CsvLine;
    }

    public int PointNumber { get; init; }

    public double Northing { get; init; }

    public double Easting { get; init; }

    public string CsvLine { get; init; }

    public void Deconstruct(out int PointNumber, out double Northing, out double Easting, out string CsvLine)
    {
        PointNumber = this.PointNumber;
        Northing = this.Northing;
        Easting = this.Easting;
        CsvLine = this.CsvLine;
    }
}
