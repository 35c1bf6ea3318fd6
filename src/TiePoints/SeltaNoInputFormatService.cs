namespace TiePoints;

/// <summary>
/// Number formats of the values the traverse editor fills in: distances and coordinates keep
/// three decimals, trailing zeros dropped.
/// </summary>
public static class SeltaNoInputFormatService
{
    private const string NumberFormat = "0.###";
    private const string CoordinateFormat = "0.###";

    public static string Get() => NumberFormat;

    public static string GetCoordinateFormat() => CoordinateFormat;
}
