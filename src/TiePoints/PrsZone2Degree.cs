namespace TiePoints;

/// <summary>
/// The PRS92/Luzon 2-degree projection zones, named as the zone pickers show them (the map
/// export dialog opens on "Zone 4"); their central meridians run from 117° to 127° east.
/// </summary>
public static class PrsZone2Degree
{
    public const string Zone3Code = "Zone 3";
    public const string Zone4Code = "Zone 4";
    public const string Zone5Code = "Zone 5";
    public const string Zone6Code = "Zone 6";
    public const string Zone7Code = "Zone 7";
    public const string Zone8Code = "Zone 8";
}
