namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Display form of the command-line texts that the trim and extend commands write in the source.
/// No other language table is held, so a text comes back as it is written.
/// </summary>
internal static class CadTextLocalizer
{
    public static string Text(string text) => text;
}
