/*
 * Immutable point storing Northing and Easting as doubles, with Description defaulting to empty.
 */
namespace GalriNor.App.Models.Survey;

public sealed record BdryEncoderPoint(double Northing, double Easting, string Description = "");
