/*
 * Immutable record reporting the outcome of writing a drawing: the target path, format, entity
 * count and how much metadata was exported or skipped.
 */
namespace GalriNor.App.CAD.Services;

public sealed record CadDwgDxfExportResult(
    string FilePath,
    int EntityCount,
    string Format,
    int ExportedXDataCount,
    int ExportedRegisteredAppCount,
    int ExportedNodXRecordCount,
    bool MetadataCarrierUsed,
    int SkippedMetadataCount);
