using Core;
using GalriNor.App.Models.Gnss;

namespace GalriNor.App.Services.Gnss;

/// <summary>
/// Summarizes the GNSS control stations imported into a drawing.
/// </summary>
public sealed record class GnssCadImportResult(
    int StationCount,
    int FixedCount,
    int AdjustedCount,
    int UnknownCount,
    int CreatedEntityCount,
    IReadOnlyList<ControlPoint> Controls);

/// <summary>
/// Summarizes the blocks created for GNSS stations.
/// </summary>
public sealed record class GnssBlockCreationResult(
    int CreatedBlockCount,
    IReadOnlyList<string> BlockNames);

/// <summary>
/// Summarizes a CAD result table attached to a GNSS station row.
/// </summary>
public sealed record class GnssCadTableResult(
    int RowCount,
    int CreatedEntityCount,
    bool UpdatedExistingTable);
