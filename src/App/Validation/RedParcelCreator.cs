/*
 * Builds red copies of the parcel polylines on one of two source layers and adds them to the
 * drawing as a single undoable step. Each copy gets a centred label taken from the parcel's
 * extended data. Line-type scale and label height come from the scale denominator and scale stored
 * in the optional sidecar data, with fixed fallbacks when a value is missing or unparsable. The
 * result record reports how many sources were found, which layer was used and every entity
 * created.
 */
using CadImport;
using CadUndoCommands;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.Validation;

public sealed class RedParcelCreator
{
    private const double FallbackScaleDenominator = 1000.0;
    private const double FallbackScale = 2.0;
    private readonly CustomDataService _fields = new();

    public CreateRedParcelsResult CreateRedParcels(CadDrawing document, CadNodSidecarData? sidecar, RedParcelSheetSize mode)
    {
        // View reads the first layer and every other mode reads the second; layer names are
        // compared case-insensitively.
        var sourceLayer = mode == RedParcelSheetSize.View ? "단필지" : "중복단필지";
        var sourceParcels = document.Entities.OfType<ScPolyline>()
            .Where(polyline => polyline.LayerName.Equals(sourceLayer, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (sourceParcels.Count == 0)
        {
            // With no sources the drawing is left untouched and no undo step is pushed.
            return new CreateRedParcelsResult(0, sourceLayer, ConvertLineTypeScale(sidecar), Array.Empty<ScEntity>());
        }

        // Built before the default layer is ensured and before any entity is added, so it is taken
        // from the document state as it was before this operation.
        var undoService = new FullCadUndoAction("붉은공적 그리기", document.Entities, document.Layers.Layers, document.CurrentLayerName, null);
        LayerStandards.EnsureDefaultLayer(document);

        var lineTypeScale = ConvertLineTypeScale(sidecar);
        // Used as the label height and clamped to at least 0.001 so it stays positive; with no
        // sidecar it is 1000 * 2 / 1000 = 2.
        var roadWidth = (float)Math.Max(ConvertRoadWidth(sidecar), 0.001);
        var createdEntities = new List<ScEntity>();
        foreach (var source in sourceParcels)
        {
            var boundary = CreateOutsetRedParcel(source, lineTypeScale);
            createdEntities.Add(boundary);

            var text = GetParcelText(source);
            if (!string.IsNullOrWhiteSpace(text) && TryGetCenter(source, out var center))
            {
                var redText = new ScDText(center, text, roadWidth, StringTable.RedParcelLayerName(), LayerStandards.RedParcelsLayer.ColorName, StringTable.RedParcelTextLinetype(), -1f, document.TextStyles.CurrentStyle);
                redText.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
                createdEntities.Add(redText);
            }
        }

        foreach (var entity in createdEntities)
        {
            document.AddEntityInternal(entity);
        }

        document.Selection.ResetSelection(document.Entities);
        document.PushUndo(undoService);
        return new CreateRedParcelsResult(sourceParcels.Count, sourceLayer, lineTypeScale, createdEntities);
    }

    private ScPolyline CreateOutsetRedParcel(ScPolyline source, double lineTypeScale)
    {
        // Vertices are copied unchanged except that Z is set to 0. Widths, bulges, closure and
        // line weight come from the source.
        var replace = new ScPolyline(
            source.Vertices.Select(vertex => new ScPoint(vertex.PreciseX, vertex.PreciseY, 0)),
            StringTable.RedParcelLayerName(),
            StringTable.RedParcelBoundaryColor(),
            LayerStandards.RedParcelsLayer.Linetype,
            source.LineWeight,
            isClosed: source.IsClosed,
            constantWidth: source.ConstantWidth,
            segmentWidths: source.SegmentWidths,
            bulges: source.Bulges);
        replace.SetLineTypeScale((float)Math.Max(lineTypeScale, 0.01));
        // Copying the XData keeps the parcel text on the red copy as well.
        replace.SetXData(source.XData);
        return replace;
    }

    /// <summary>
    /// Returns the plain average of the vertices, not the area centroid; for example,
    /// (0,0),(2,0),(2,2),(0,2) gives (1,1). Returns false for a polyline with no vertices.
    /// </summary>
    private static bool TryGetCenter(ScPolyline polyline, out ScPoint center)
    {
        center = default;
        if (polyline.Vertices.Count == 0)
        {
            return false;
        }

        double xSum = 0;
        double ySum = 0;
        foreach (var vertex in polyline.Vertices)
        {
            xSum += vertex.PreciseX;
            ySum += vertex.PreciseY;
        }

        center = new ScPoint(xSum / polyline.Vertices.Count, ySum / polyline.Vertices.Count, 0);
        return true;
    }

    private static string GetParcelText(ScEntity entity)
    {
        // Takes the first non-blank string item with group code 1000. Trimmed text that starts
        // with a digit gets the fixed prefix, so "12" becomes the prefix followed by "12".
        var text = entity.XData.Items.FirstOrDefault(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))?.StringValue;
        if (text is null)
        {
            return string.Empty;
        }

        var cleaned = text.Trim();
        return cleaned.Length > 0 && char.IsDigit(cleaned[0])
            ? "도로" + cleaned
            : cleaned;
    }

    private double ConvertLineTypeScale(CadNodSidecarData? sidecar)
    {
        // With the fallback denominator of 1000 this gives 1000 / 100 = 10.
        return ReadDouble(sidecar, CustomDataService.Keys.Denominator, FallbackScaleDenominator) / 100.0;
    }

    private double ConvertRoadWidth(CadNodSidecarData? sidecar)
    {
        var denominator = ReadDouble(sidecar, CustomDataService.Keys.Denominator, FallbackScaleDenominator);
        var scale = ReadDouble(sidecar, CustomDataService.Keys.Scale, FallbackScale);
        return denominator * scale / 1000.0;
    }

    private double ReadDouble(CadNodSidecarData? sidecar, string key, double fallback)
    {
        if (sidecar is null || !_fields.TryFindValue(sidecar, key, out var value))
        {
            return fallback;
        }

        // Invariant culture is tried first, so "1.5" always parses. Current culture is the second
        // try, which covers "1,5" where the comma is the decimal separator. Anything else returns
        // the fallback.
        return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var invariant)
            || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out invariant)
            ? invariant
            : fallback;
    }
}
