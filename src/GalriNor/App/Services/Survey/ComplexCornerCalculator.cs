using System;
using System.Linq;
using App.Validation;
using CadImport;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Services.Survey;

public sealed record ComplexCornerMonResult(int MonumentCount, int ResultantLotPolylineCount, string Message);

/// <summary>
/// Corner monuments for a plan with resultant lots, made without the dialog: the monument options
/// are the ones the corner monument dialog would open with for this drawing.
/// </summary>
public sealed class ComplexCornerCalculator
{
    private const string NoResultantLot = nameof(NoResultantLot);
    private const string NoBoundaryCorner = nameof(NoBoundaryCorner);

    public ComplexCornerMonResult Calculate(CadDrawing drawing, CadNodSidecarData sidecar)
    {
        int resultantLotCount = drawing.Entities
            .OfType<ScPolyline>()
            .Count(item => string.Equals(item.LayerName, LayerStandards.ResultantLot, StringComparison.OrdinalIgnoreCase));
        // Without resultant lots there is nothing complex to mark, and the drawing is left as it is.
        if (resultantLotCount == 0)
        {
            return new ComplexCornerMonResult(0, 0, NoResultantLot);
        }

        var saved = new CreateCornerMonDialogViewModel(PreferencesSidecar.LoadMergedPreferences(sidecar, null));
        var options = new CreateCornerMonOptions(
            saved.BoundaryMonumentLabel,
            saved.NewMonumentLabel,
            saved.SkipBoundaryMonumentLabel,
            saved.SkipNewMonumentLabel,
            saved.AddBoundaryDoubleCircle,
            saved.SkipWipeout,
            saved.ReduceMotherLotMonumentDiameter50);
        CreateCornerMonResult created = new CornerMonumentBuilder().CreateCornerMonuments(drawing, sidecar, options);
        int monumentCount = created.CornerMonumentCount + created.BoundaryCornerMonumentCount;
        return new ComplexCornerMonResult(
            monumentCount,
            resultantLotCount,
            monumentCount == 0 ? NoBoundaryCorner : string.Empty);
    }
}
