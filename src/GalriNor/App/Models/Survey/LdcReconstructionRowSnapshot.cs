/*
 * Captures one row's bearing, distance and coordinates as text, plus a fixed flag.
 */
namespace GalriNor.App.Models.Survey;

public sealed record LdcReconstructionRowSnapshot(
    string From,
    string To,
    string Northing,
    string Easting,
    string Ns,
    string Degrees,
    string Minutes,
    string Ew,
    string Distance,
    bool Fixed);
