/*
 * Defines small enums, one of them a flags enum, for the geometry code. Most members have explicit
 * values starting at zero, so an enum's default value is its first member.
 */
namespace Geometry;

using System;

/// <summary>
/// Flags lets values combine bitwise, and None is zero so that an unset value means no modifier.
/// </summary>
[Flags]
public enum PickModifierKeys
{
    None = 0,
    IncludeLabels = 1,
}

public enum TrimExtendMode
{
    Above = 0,
    Below = 1,
}

public enum TrimEdgeExtendMode
{
    Left = 0,
    Right = 1,
}

public enum SegmentLabelPlacement
{
    Base = 0,
    Overlay = 1,
}

public enum BlockParcelLabelMode
{
    Off = 0,
    On = 1,
}
public enum LabelBlockParcelDialogAction
{
    Summary = 0,
    Detailed = 1,
}

/// <summary>
/// Cancel is zero, so a default value means no projection choice was made.
/// </summary>
public enum TrimExtendProjection
{
    Cancel = 0,
    KeepLocal = 1,
    KeepRemote = 2,
}

public enum CadToolMode
{
    Select = 0,
    Draw = 1,
    Move = 2,
    Rotate = 3,
    Scale = 4,
    Mirror = 5,
    Trim = 6,
    Extend = 7,
    Point2 = 8,
    Relative = 9,
}

public enum TinMeshPickMode
{
    Unknown = 0,
    Synced = 1,
    Modified = 2,
    Conflicted = 3,
}

public enum SegmentLabelTextMode
{
    Idle = 0,
    Syncing = 1,
    Failed = 2,
}

public enum SegmentLabelPart
{
    Dxf = 0,
    Shp = 1,
    Pdf = 2,
}

public enum UpdateTextHeightScope
{
    Solid = 0,
    Dashed = 1,
    Dotted = 2,
    /// <summary>
    /// These members have no explicit values, so they continue from Dotted = 2: CurrentLayer is 3,
    /// SelectedObjects 4 and AllMatchingLayers 5.
    /// </summary>
    CurrentLayer,
    SelectedObjects,
    AllMatchingLayers
}
