using Localization;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Style defaults of the point blocks and layers that CreatePointsCommand makes.
/// </summary>
internal static class CadStyleDefaults
{
    /// <summary>Colour name given to new point blocks: the ByLayer keyword.</summary>
    public static string DefaultLineWeight => StringTable.bHx();

    /// <summary>Line type name of new point blocks and layers: the default line type.</summary>
    public static string MidnightColorIndex => StringTable.bHv();

    public const string PointDefinitionDescription = nameof(PointDefinitionDescription);

    public const string TopoPointsLayer = "Topo Points";

    public const string PointNumbersLayer = "Point Numbers";
}
