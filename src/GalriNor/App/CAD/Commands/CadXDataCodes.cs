namespace GalriNor.App.CAD.Commands;

/// <summary>Fixed strings of the XDATA group written when a command deletes an entity's XDATA.</summary>
internal static class CadXDataCodes
{
    public const string VendorControlString = "{";
    public const string DocumentationString = "}";
}
