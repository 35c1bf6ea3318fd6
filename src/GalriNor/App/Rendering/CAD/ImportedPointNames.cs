using App.Validation;

namespace GalriNor.App.Rendering.CAD;

/// <summary>
/// Layer of the point labels that the point import writes.
/// </summary>
internal static class ImportedLayers
{
    public const string PointLabels = TopoPointImporter.PointLabelLayer;
}

/// <summary>
/// Block name, XData application and identity marker of the point blocks that the point import
/// writes (see TopoPointImporter.IsImportedBlockReference).
/// </summary>
internal static class ImportedPointBlockNames
{
    public const string Point = TopoPointImporter.Point3dCommand;

    public const string XDataApplication = TopoPointImporter.ImportPointsCommand;

    public const string IdentityMarkerPrefix = "@CODE:";
}
