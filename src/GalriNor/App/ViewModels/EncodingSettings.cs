namespace GalriNor.App.ViewModels;

/// <summary>
/// How the traverse editor writes coordinates and angles in encoding mode. The prefixes are
/// empty, so a written coordinate reads back through TryParseLabeledNumber both with these
/// prefixes and with the drawing builder's labels; the divisor is the dot TryParseAngle splits on.
/// </summary>
internal static class EncodingSettings
{
    public const string NorthingPrefix = "";
    public const string EastingPrefix = "";
    public const string CoordinateFormat = "0.000";
    public const string DmsDivisor = ".";
}
