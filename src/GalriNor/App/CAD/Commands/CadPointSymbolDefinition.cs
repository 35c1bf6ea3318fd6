using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// The point symbol block that CreatePointsCommand inserts: a circle with a cross, one drawing unit
/// across, scaled by the symbol size of each reference. Its name is the generated point block name
/// that PointLabeler recognises.
/// </summary>
internal sealed class CadPointSymbolDefinition
{
    public static CadPointSymbolDefinition Definition { get; } = new();

    private CadPointSymbolDefinition()
    {
    }

    public string Name => StringTable.boC();

    /// <summary>New entities on every call, so no two block definitions share them.</summary>
    public IReadOnlyList<ScEntity> Entities => new ScEntity[]
    {
        new ScCircle(new ScPoint(0, 0, 0), 0.5f, "0", CadStyleDefaults.DefaultLineWeight, CadStyleDefaults.MidnightColorIndex),
        new ScLine(new ScPoint(-0.5, 0, 0), new ScPoint(0.5, 0, 0), "0", CadStyleDefaults.DefaultLineWeight, CadStyleDefaults.MidnightColorIndex),
        new ScLine(new ScPoint(0, -0.5, 0), new ScPoint(0, 0.5, 0), "0", CadStyleDefaults.DefaultLineWeight, CadStyleDefaults.MidnightColorIndex)
    };
}

/// <summary>
/// Names used when CreatePointsCommand adds its points to the drawing.
/// </summary>
internal static class CadNodSidecarBuilder
{
    /// <summary>Action name of points that take their elevation from vertices or a fixed value.</summary>
    public const string PointDescription = CadStyleDefaults.TopoPointsLayer;
}
