/*
 * Immutable records holding input points as raw text and conversion results, single or batch, with
 * the path of the report written for each result.
 */
namespace GalriNor.App.Models;

/// <summary>
/// Shared display fields hold either latitude and longitude or northing and easting, matching the
/// paired nullable numbers.
/// </summary>
public sealed record GeographicConversionResult(
	GeographicConversionKind Kind,
	string? Name,
	double? DecimalLatitude,
	double? DecimalLongitude,
	double? Height,
	double? Northing,
	double? Easting,
	string DisplayLatitudeOrNorthing,
	string DisplayLongitudeOrEasting,
	string DisplayHeight,
	string ReportPath);

public sealed record GeographicBatchConversionResult(
	int TotalPoints,
	int SuccessfulConversions,
	int FailedConversions,
	string ReportPath);

/// <summary>
/// Coordinates and height stay strings here, unparsed until conversion.
/// </summary>
public sealed record GeographicPoint(
	string Name,
	string LatitudeOrNorthing,
	string LongitudeOrEasting,
	string Height);
