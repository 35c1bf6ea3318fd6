namespace GalriNor.App.Models;

public enum PartitionOffsetMode
{
    ProportionalDistribution,
    FixedParallelToOppositeSide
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
    LocateCorner
}

public enum PartitionCutMethod
{
    Parallel,
    Radial,
    Angled
}

public enum PartitionComplexMethod
{
    PickPoints,
    Automatic
}

public enum PartitionComplexDirection
{
    Normal,
    Reverse
}

public enum PartitionDialogAction
{
    Commit,
    Migrate
}
