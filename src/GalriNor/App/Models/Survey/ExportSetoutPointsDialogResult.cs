/*
 * An immutable record of the export dialog's action, mode, point range, output path and decimal
 * places.
 */
namespace GalriNor.App.Models.Survey;

public sealed record ExportSetoutPointsDialogResult(
    ExportSetoutPointsDialogAction Action,
    ExportSetoutPointsMode Mode,
    int StartPoint,
    int EndPoint,
    string OutputFilePath,
    int DecimalPlaces);
