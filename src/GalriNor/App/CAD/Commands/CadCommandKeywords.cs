namespace GalriNor.App.CAD.Commands;

/// <summary>Command names that are also written into the XData of what the command makes.</summary>
internal static class CadCommandKeywords
{
    public const string CreatePoints = "CREATEPOINTS";
}
