/*
 * Immutable record holding an output path, an export mode and a start and end point number.
 */
namespace GalriNor.App.Models.Survey;

public sealed record ExportSetoutPointsPostExportRequest(string OutputFilePath, ExportSetoutPointsMode Mode, int StartPoint, int EndPoint);
