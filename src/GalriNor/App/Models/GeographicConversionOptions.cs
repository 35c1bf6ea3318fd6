/*
 * Bundles source and destination coordinate system names, a datum name and a report flag as an
 * immutable record.
 */
namespace GalriNor.App.Models;

public sealed record GeographicConversionOptions(string SourceCoordinateSystem, string DestinationCoordinateSystem, string PhilippineDatum, bool GenerateReport);
