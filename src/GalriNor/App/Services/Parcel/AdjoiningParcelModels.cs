using GalriNor.App.CAD.Entities;
namespace GalriNor.App.Services.Parcel;

/// <summary>
/// Result of the automatic adjoining-parcel workflow.
/// </summary>
public sealed record AdjoiningParcelOperationResult(
    bool Succeeded,
    string Message,
    int CreatedCount = 0)
{
    /// <summary>Creates a successful result.</summary>
    public static AdjoiningParcelOperationResult CreateSuccess(string message, int createdCount = 0) =>
        new(true, message, createdCount);

    /// <summary>
    /// Failure results always carry a CreatedCount of zero, so callers can sum counts across
    /// results without checking Succeeded first.
    /// </summary>
    public static AdjoiningParcelOperationResult CreateFailure(string message) =>
        new(false, message, 0);
}

/// <summary>
/// Result of the DrawRiver workflow.
/// </summary>
public sealed record DrawRiverWorkflowResult(
    bool Succeeded,
    string Message,
    int CreatedCount = 0)
{
    /// <summary>Creates a successful result.</summary>
    public static DrawRiverWorkflowResult CreateSuccess(string message, int createdCount = 0) =>
        new(true, message, createdCount);

    /// <summary>
    /// Mirrors the adjoining-parcel failure factory: the count is forced to zero so a failed river
    /// draw never reports created items.
    /// </summary>
    public static DrawRiverWorkflowResult CreateFailure(string message) =>
        new(false, message, 0);
}

/// <summary>
/// Toggles and widths for the automatic adjoining-parcel workflow.
/// </summary>
public sealed record AdjoiningParcelAutomaticOptions(
    bool AutomaticCreation,
    bool DrawRiver,
    bool CreateRiverEasement,
    double RiverEasementWidth,
    bool DrawWaterBody,
    bool CreateWaterBodyEasement,
    double WaterBodyEasementWidth,
    bool DrawRoad,
    bool CreateRoadEdge,
    double RoadRightOfWayWidth,
    bool RunEasementTrimmer);

/// <summary>
/// Internal temp-line bundle: one auto-drawn parcel edge.
/// </summary>
internal sealed record AutomaticTempLineData(
   ScLine SourceLine,
   string Description,
   string MotherLotNumber,
   ScPoint StartPoint,
   ScPoint EndPoint,
   double RoadWidth);
