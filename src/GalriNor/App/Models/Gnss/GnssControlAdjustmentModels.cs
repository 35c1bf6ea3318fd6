/*
 * Enums describing GNSS control networks: station roles, control types, coordinate sources, manual
 * coordinate types, antenna height types, adjustment modes, baseline types and custom transform
 * types.
 */
namespace GalriNor.App.Models.Gnss;

public enum GnssStationRole
{
    KnownControl,
    UnknownControl,
    ComputedControl,
    CheckPoint,
    BaseReference
}

public enum GnssControlType
{
    Bllm,
    Prs92Monument,
    NamriaControl,
    ProjectControl,
    TemporaryControl,
    UserDefined
}

/// <summary>
/// Here None is value 0, so a field that is never set reads as None.
/// </summary>
public enum GnssManualCoordinateType
{
    None,
    Geographic,
    Projected,
    Ecef
}

/// <summary>
/// This enum has 23 members. None is value 20, not 0, so default(GnssCoordinateSource) is
/// Geographic rather than None.
/// </summary>
public enum GnssCoordinateSource
{
    Geographic,
    Projected,
    Ecef,
    LocalGrid,
    RinexApproximate,
    PublishedCors,
    ManualEntry,
    ImportedCsv,
    SeltaNoPoint,
    ComputedByRTKLIB,
    Adjusted,
    RtkTransformed,
    ConstrainedAdjustment,
    StaticAdjustment,
    ComputedPath,
    External,
    FieldKnownJson,
    ManualEcef,
    ManualProjected,
    ManualWgs84,
    None,
    RinexFallback,
    RinexHeader
}

public enum GnssAntennaHeightType
{
    Vertical,
    Slant,
    ARP,
    Unknown
}

public enum GnssAdjustmentMode
{
    FreeNetwork,
    ConstrainedNetwork,
    MinimallyConstrained
}

public enum GnssBaselineType
{
    ControlToRover,
    ControlToControlCheck,
    TieBaseline,
    Invalid
}

public enum CustomCoordinateTransformType
{
    None,
    ThreeParameter,
    SevenParameter,
    GridShift,
    LocalCalibration
}
