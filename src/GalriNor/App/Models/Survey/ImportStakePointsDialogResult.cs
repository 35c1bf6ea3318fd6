/*
 * Immutable record holding the settings chosen for a stake-point CSV import.
 */
namespace GalriNor.App.Models.Survey;

/// <summary>
/// Elevation and description column indexes are nullable, while the other column indexes are always
/// required.
/// </summary>
public sealed record ImportStakePointsDialogResult(
    string CsvFilePath,
    string InputFormat,
    string Delimiter,
    int PointNumberColumn,
    int NorthingColumn,
    int EastingColumn,
    int? ElevationColumn,
    int? DescriptionColumn,
    string CoordinatePrecision,
    bool CreateStakePointsLayer,
    bool UseYellowMarkers,
    bool UsePlotScaleTextHeight);
