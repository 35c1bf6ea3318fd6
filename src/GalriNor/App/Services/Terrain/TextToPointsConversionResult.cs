using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

/// <summary>A text that gave no elevation, with the string that was parsed.</summary>
public sealed record TextToPointsSkippedText(ScText Text, string Content);

/// <summary>
/// Outcome of converting texts to points: how many texts were given, the points made and the texts
/// skipped.
/// </summary>
public sealed record TextToPointsConversionResult(
    int SelectedTextCount,
    IReadOnlyList<ScPointEntity> PointEntities,
    IReadOnlyList<TextToPointsSkippedText> SkippedTexts)
{
    public int ConvertedCount => PointEntities.Count;

    public int SkippedInvalidCount => SkippedTexts.Count;
}
