namespace GalriNor.App.CAD.IO;

/// <summary>
/// Sidecar keys and sections of the one-process workflow: its status values, the point sections
/// it reads a start point from, and the provenance tags it writes.
/// </summary>
public static class CadNodTags
{
    // Workflow status.
    public const string OneProcessWorkflowStatus = "OneProcessWorkflowStatus";
    public const string OneProcessLastAction = "OneProcessLastAction";
    public const string OneProcessCallExpressionPath = "OneProcessCallExpressionPath";
    public const string OneProcessCallExpressionCount = "OneProcessCallExpressionCount";
    public const string OneProcessTitleTechDescCallCount = "OneProcessTitleTechDescCallCount";
    public const string OneProcessTitleTechDescBoundaryPointCount = "OneProcessTitleTechDescBoundaryPointCount";
    public const string OneProcessTitleTechDescWrittenCount = "OneProcessTitleTechDescWrittenCount";
    public const string OneProcessUsedArbitraryStart = "OneProcessUsedArbitraryStart";
    public const string OneProcessStartX = "OneProcessStartX";
    public const string OneProcessStartY = "OneProcessStartY";

    // Point sections and their coordinate keys.
    public const string LastUpstationExchangePoint = "LastUpstationExchangePoint";
    public const string LastFieldCoordinateNavigationPoint = "LastFieldCoordinateNavigationPoint";
    public const string LastAccessChainMappingEdgePoints = "LastAccessChainMappingEdgePoints";
    public const string LastFieldCoordinateNavigationPointNorth = "North";
    public const string LastFieldCoordinateNavigationPointEast = "East";
    public const string LastAccessChainMappingEdgePointANorth = "PointANorth";
    public const string LastAccessChainMappingEdgePointAEast = "PointAEast";
    public const string UpstationX = "UpstationX";
    public const string UpstationY = "UpstationY";

    // Provenance tags.
    public const string SourceSection = "SourceSection";
    public const string Backend = "Backend";
    public const string BackendSqlite = "sqlite";
    public const string Provider = "Provider";
    public const string ProviderName = "GalriNor";
    public const string Generated = "Generated";
    public const string GeneratorName = "OneProcessWorkflow";
    public const string BoundaryLayer = "BoundaryLayer";
    public const string TielineLayer = "TielineLayer";
    public const string UpdatedUtc = "UpdatedUtc";
}
