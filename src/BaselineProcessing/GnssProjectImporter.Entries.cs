using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

public sealed partial class GnssProjectImporter
{
    /// <summary>
    /// One file found in a project folder: its original and effective (unpacked) path, RINEX
    /// extension, whether it was compressed, and how it was classified.
    /// </summary>
    private sealed record RinexFileEntry(
        string OriginalPath,
        string EffectivePath,
        string RinexExtension,
        bool IsCompressed,
        bool AcceptedAsObservation,
        bool AcceptedAsNavigation,
        string RejectedReason);

    /// <summary>
    /// A validation dataset found beside the imported folder: its root folder, its metadata and
    /// the reference result when the dataset has one.
    /// </summary>
    private sealed record ValidationDataset(string DatasetRoot, DatasetMetadata Metadata, GnssReferenceResult? ReferenceResult);

    /// <summary>
    /// Thrown when a compressed observation file cannot be unpacked because no converter is
    /// available.
    /// </summary>
    private sealed class ConverterUnavailableException : Exception
    {
        public ConverterUnavailableException()
            : base(nameof(ConverterUnavailableException))
        {
        }
    }
}

/// <summary>
/// Outcome of importing a GNSS project folder. Warnings are the rejected files followed by the
/// diagnostics.
/// </summary>
public sealed record GnssProjectFolderImportResult(
    bool Success,
    int StationCount,
    int BaselineCount,
    int ObservationFileCount,
    int NavigationFileCount,
    int CompressedFileCount,
    IReadOnlyList<string> CompressedFiles,
    IReadOnlyList<string> RejectedReasons,
    IReadOnlyList<string> Diagnostics)
{
    public IReadOnlyList<string> Warnings => [.. RejectedReasons, .. Diagnostics];
}

/// <summary>
/// Outcome of importing a baseline CSV: how many baselines were read and what was rejected.
/// </summary>
public sealed record GnssBaselineCsvImportResult(int BaselineCount, IReadOnlyList<string> Warnings);

/// <summary>
/// Outcome of importing a station CSV: how many stations were read and what was rejected.
/// </summary>
public sealed record GnssStationFolderCsvImportResult(int StationCount, IReadOnlyList<string> Warnings);
