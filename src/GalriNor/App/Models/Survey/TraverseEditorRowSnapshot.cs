/*
 * Captures one traverse editor row's six fields, every value kept as text.
 */
namespace GalriNor.App.Models.Survey;

public sealed record TraverseEditorRowSnapshot(
    string StationOccupied,
    string StationObserved,
    string Azimuth,
    string Distance,
    string Northing,
    string Easting);
