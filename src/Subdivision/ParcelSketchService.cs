/*
 * Runs the SimpleSketch automation on a drawing. BuildAutoSketch first strips non-numeric
 * characters from eligible text entities. It then runs the adjoining-parcel executor over the
 * given polylines, or returns an empty placeholder result when there are none.
 * RunAdjoiningWorkflow separately runs the river-feature workflow with a fixed set of options.
 */
using System.Text.RegularExpressions;
using CadImport;
using Workflows;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;
using GalriNor.App.Services.Survey;

namespace Subdivision;

/// <summary>
/// SimpleSketch 通用自動化命令。
/// </summary>
public sealed class ParcelSketchService
{
    public SimpleSketchAutoPipelineResult BuildAutoSketch(CadDrawing doc, CadNodSidecarData nodSidecar, IReadOnlyList<ScPolyline> polylines, string qiType, string fixMeters, bool wantDrawRiver)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(nodSidecar);

        // Text cleanup runs before the polyline check, so it happens even when no adjoining work
        // follows.
        var cleanedTextCount = CleanTextStrings(doc);
        AutoSketchAdjoiningExecutionResult adjoiningResult;
        // With no polylines the executor is not called; the result reports zeros and a message
        // saying adjoining drawing was skipped.
        if (polylines.Count == 0)
        {
            adjoiningResult = AutoSketchAdjoiningExecutionResult.Create(
                selectedLotCount: 0,
                adjoiningSegmentCount: 0,
                parcelLabelCount: 0,
                cornerLabelCount: 0,
                resultantLotCount: 0,
                cornerMonumentCount: 0,
                tempLabelUsed: false,
                "目前沒有量測線資料，已略過毗鄰地界繪製。");
        }
        else
        {
            adjoiningResult = new AdjoiningParcelExecutor().Execute(
                doc,
                nodSidecar,
                polylines,
                qiType,
                fixMeters,
                labelCornerNumbers: true,
                labelParcelNumberAndArea: !wantDrawRiver,
                createConsolidationBoundary: false,
                performCleanup: true,
                addCornerMonuments: true);
        }

        return new SimpleSketchAutoPipelineResult(cleanedTextCount, adjoiningResult);
    }

    public DrawRiverWorkflowResult RunAdjoiningWorkflow(CadDrawing doc, CadNodSidecarData nodSidecar)
    {
        return new AdjoiningParcelWorkflow().DrawRiverFeatures(
            doc,
            nodSidecar,
            new AdjoiningParcelAutomaticOptions(true, true, true, 20d, true, true, 20d, true, true, 10d, true));
    }

    /// <summary>
    /// 遍歷所有 Text 實體，移除文字中所有非數字字元（只保留 0-9 與小數點）。
    /// 含「-」的文字與地號、路寬圖層上的文字不處理。
    /// </summary>
    internal static int CleanTextStrings(CadDrawing doc)
    {
        var changed = 0;
        foreach (var text in doc.Entities.OfType<ScText>())
        {
            // Text on the land-number or road-width layers is left untouched.
            if (IsExcludedLayer(text.LayerName))
            {
                continue;
            }

            // Any text containing '-' is kept as is, so values like "A-3" survive cleanup.
            if (text.TextString.Contains('-', StringComparison.Ordinal))
            {
                continue;
            }

            // Keeps only digits and dots. For example "12.5m" becomes "12.5", while "12.5.3" is
            // kept unchanged.
            var cleaned = Regex.Replace(text.TextString, "[^0-9.]", string.Empty);
            // Unchanged text is neither rewritten nor counted, so the return value counts only
            // texts actually modified.
            if (cleaned.Equals(text.TextString, StringComparison.Ordinal))
            {
                continue;
            }

            text.SetText(cleaned);
            changed++;
        }

        if (changed > 0)
        {
            // The document is marked dirty only when at least one text changed.
            doc.MarkDirty();
        }

        return changed;
    }

    private static bool IsExcludedLayer(string layerName)
    {
        // Layer names are compared case-insensitively.
        return layerName.Equals(SurveyWorkflowDefaults.LandNumberLayerName, StringComparison.OrdinalIgnoreCase) ||
               layerName.Equals(SurveyWorkflowDefaults.RoadWidthLayerName, StringComparison.OrdinalIgnoreCase);
    }
}
