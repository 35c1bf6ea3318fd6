namespace TiePoints;

/// <summary>
/// The PRS92/Luzon 2-degree projection zones, named as the zone pickers show them; their central
/// meridians run from 117° to 127° east.
/// </summary>
public static class PrsZone2Degree
{
    public const string Zone3Code = "Zone I";
    public const string Zone4Code = "Zone II";
    public const string Zone5Code = "Zone III";
    public const string Zone6Code = "Zone IV";
    public const string Zone7Code = "Zone V";
    public const string Zone8Code = "Zone VI";
}
