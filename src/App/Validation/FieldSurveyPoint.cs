/*
 * Mutable survey point with number, northing, easting, elevation and description; both strings
 * default to empty.
 */
namespace App.Validation;

public sealed class FieldSurveyPoint
{
    public string PointNumber { get; set; } = string.Empty;

    public double Northing { get; set; }

    public double Easting { get; set; }

    public double Elevation { get; set; }

    public string Description { get; set; } = string.Empty;
}
