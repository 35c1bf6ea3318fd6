namespace GalriNor.App.Models;

public enum PartitionOffsetMode
{
    ProportionalDistribution,
    FixedParallelToOppositeSide,
    OffsetDistance,
    OffsetArea
}

public enum PartitionMode
{
    Simple,
    Complex
}

public enum PartitionSimpleOperation
{
    None,
    AddDistance,
    LocateCorner,
    Main,
    Corrective,
    Offset
}

public enum PartitionCutMethod
{
    Parallel,
    Radial,
    Angled,
    SlideBearing,
    SwingLine,
    Subtract
}

public enum PartitionComplexMethod
{
    PickPoints,
    Automatic,
    ByPortions,
    ByArea
}

public enum PartitionComplexDirection
{
    Normal,
    Reverse,
    SingleDirection,
    Perpendicular
}

public enum PartitionDialogAction
{
    Commit,
    Migrate,
    CorrectiveAreaApplied,
    OptionsApplied
}
