/*
 * An immutable record of partition settings; the area and count fields are kept as unparsed
 * strings.
 */
namespace GalriNor.App.ViewModels;

public sealed record OneProcessWorkflowPartitionState(
    string PartitionMode,
    string SubdivisionMethod,
    string AreaPerPortion,
    string AreaUnit,
    string PortionCount,
    bool CleanupAndDefineMotherLot,
    bool CreateConsolidationBoundary,
    bool DistributeRemainder);
