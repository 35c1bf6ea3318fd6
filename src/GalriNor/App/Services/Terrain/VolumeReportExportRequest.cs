/*
 * Immutable record carrying file name, extension and grid-report flag for export.
 */
namespace GalriNor.App.Services.Terrain;

public sealed record VolumeReportExportRequest(
    string SuggestedFileName,
    string DefaultExtension,
    bool IsGridReport);
