namespace GalriNor.App.Services.Drawing;

/// <summary>
/// The layer the generated resultant lot outlines are drawn on.
/// </summary>
public static class ResultantLotGeometryService
{
    public const string GeneratedLotLayer = GalriNor.App.Models.Editing.SurveyDiagramTemplate.ResultantLot;
}
