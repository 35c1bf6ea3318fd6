/*
 * Holds a point number, elevation and description as one immutable record compared by value.
 */
namespace GalriNor.App.Models;

public sealed record CreateSurveyPointOptions(string PointNumber, double Elevation, string Description);
