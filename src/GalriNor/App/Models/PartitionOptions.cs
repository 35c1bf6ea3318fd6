/*
 * Options for partitioning a parcel: how offsets are set, simple versus complex mode, simple
 * operations, cut methods, complex methods and directions, and dialog actions.
 */
namespace GalriNor.App.Models;

public enum PartitionOffsetMode
{
    ProportionalDistribution,
    FixedParallelToOppositeSide,
    OffsetDistance,
    OffsetArea,
    Area,
    Distance,
    RightOfWay
}

public enum PartitionMode
{
    Simple,
    Complex,
    Distribute,
    Normal
}

public enum PartitionSimpleOperation
{
    /// <summary>
    /// None is value 0, so an operation that is never set reads as None.
    /// </summary>
    None,
    AddDistance,
    LocateCorner,
    Main,
    Corrective,
    Offset,
    Adjust,
    AdjustArea,
    LineBothSides,
    LineSingleSide
}

public enum PartitionCutMethod
{
    Parallel,
    Radial,
    Angled,
    SlideBearing,
    SwingLine,
    Subtract,
    AngleSweep,
    FromVertex,
    FrontOnly
}

public enum PartitionComplexMethod
{
    PickPoints,
    Automatic,
    ByPortions,
    ByArea,
    Acreage,
    AreaPerPortion,
    ByCount
}

public enum PartitionComplexDirection
{
    /// <summary>
    /// Normal also appears in PartitionMode, where it is value 3; here it is value 0.
    /// </summary>
    Normal,
    Reverse,
    SingleDirection,
    Perpendicular,
    FrontToRear,
    Linear,
    Parallel,
    Polyline
}

public enum PartitionDialogAction
{
    Commit,
    Migrate,
    CorrectiveAreaApplied,
    OptionsApplied
}
