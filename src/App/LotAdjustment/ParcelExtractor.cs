/*
 * Sorts a drawing's entities by layer into separate lists for lot adjustment. Entities are walked
 * in ascending SpatialDrawOrder, so every list keeps that order. Polylines go to a list chosen by
 * their layer, lines are kept only on the Definition layer, and every kept entity is also added to
 * scope. Entities on any other layer, or of any other type, are dropped.
 */
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Editing;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

public sealed class ParcelExtractor
{
    public EtdParcelExtractionResult ExtractParcels(CadDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        List<ScPolyline> contours = new();
        List<ScPolyline> existingContours = new();
        List<ScPolyline> ezContours = new();
        List<ScEntity> pdPoints = new();
        List<ScEntity> scope = new();

        // The if/else chain puts each polyline in at most one category list, and the first
        // matching layer wins. Polylines on Layer1003 reach only scope.
        foreach (ScEntity entity in drawing.Entities.OrderBy(entity => entity.SpatialDrawOrder)) {
            if (entity is ScPolyline pl) {
                if (IsLayer(pl, SurveyDiagramTemplate.ResultantLot)) {
                    contours.Add(pl);
                    scope.Add(pl);
                }
                else if (IsLayer(pl, SeltaNoTemplateIds.Layer2002)) {
                    existingContours.Add(pl);
                    scope.Add(pl);
                }
                else if (IsLayer(pl, SeltaNoTemplateIds.Layer2006)) {
                    ezContours.Add(pl);
                    scope.Add(pl);
                }
                else if (IsLayer(pl, SeltaNoTemplateIds.Layer1003)) {
                    scope.Add(pl);
                }
                else if (IsLayer(pl, SeltaNoTemplateIds.Definition)) {
                    pdPoints.Add(pl);
                    scope.Add(pl);
                }
            }
            else if (entity is ScLine && IsLayer(entity, SeltaNoTemplateIds.Definition)) {
                pdPoints.Add(entity);
                scope.Add(entity);
            }
        }

        return new EtdParcelExtractionResult(contours, existingContours, ezContours, pdPoints, scope);
    }

    /// <summary>
    /// The match is ordinal and ignores case, so layer names that differ only in letter case count
    /// as the same layer.
    /// </summary>
    private static bool IsLayer(ScEntity entity, string layer) => entity.LayerName.Equals(layer, StringComparison.OrdinalIgnoreCase);
}
