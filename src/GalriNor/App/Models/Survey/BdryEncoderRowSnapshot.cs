/*
 * Immutable snapshot of one table row, keeping all nine fields as unparsed strings.
 */
namespace GalriNor.App.Models.Survey;

public sealed record BdryEncoderRowSnapshot(
	string From,
	string To,
	string Northing,
	string Easting,
	string Ns,
	string Degrees,
	string Minutes,
	string Ew,
	string Distance);
