/*
 * Immutable record pairing a rendered PNG preview of a drawing file with its summary text and
 * import diagnostics.
 */
namespace GalriNor.App.CAD.Services;

using CadImport;

public sealed record CadDwgDxfPreviewResult(
    string FilePath,
    byte[] PngBytes,
    string Summary,
    ImportStatistics Diagnostics);
