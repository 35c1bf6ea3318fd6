/*
 * Finds every closed polyline with exactly 20 vertices in a drawing and adds a wipeout on the
 * WIPEOUT layer with the same outline. Each wipeout is tagged with extended data holding the
 * source layer and the outline's centre. The entity list is then rebuilt so that entities on the
 * listed layers come after the new wipeouts. A summary of counts and status is written to the
 * sidecar data when it is supplied, including on runs that find nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace TiePoints;

/// <summary>
/// Adds surrogate wipeouts for corner monument classes.
/// </summary>
public sealed class WipeoutCornerService
{
    public const string WipeoutCornerTag = "wipeoutCorner";
    public const string AdditionalSurrogateWipeoutClassVersion = "CornerNo";
    private static readonly string[] AdditionalSurrogateWipeoutLayerNames =
    [
        "BMONU_P-151",
        "PLSS_P-130",
        "BMONU_D-252",
        "BMONU_D-182",
        "BMONU_D-25",
        "BMONU_D-18"
    ];
    /// <summary>
    /// Layer matching ignores case, so "bmonu_d-25" and "BMONU_D-25" are treated as the same layer.
    /// </summary>
    private static readonly HashSet<string> AdditionalSurrogateWipeoutLayerNameSet =
        new(AdditionalSurrogateWipeoutLayerNames, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds a wipeout for every closed 20-vertex polyline, keeps monument layers drawn above the
    /// wipeouts, selects all entities and records a summary in the sidecar data when given.
    /// </summary>
    public WipeoutCornerResult ProcessWipeouts(CadDrawing document, CadNodSidecarData? nodData = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        List<ScPolyline> targets = document.Entities
            .OfType<ScPolyline>()
            .Where(IsTopOfConcreteSurrogate)
            .ToList();
        if (targets.Count == 0)
        {
            // The no-target path still records a summary: with zero counts its Status is "NoOp".
            AddSummaryFieldsIfAvailable(nodData, 0, 0);
            return new WipeoutCornerResult(false, 0, 0, "No top-of-concrete surrogates found to wipeout.");
        }

        // The undo checkpoint is recorded before the WIPEOUT layer or any entity is touched, and
        // only when there is work to do.
        document.RecordUndoCheckpoint();

        LayerStandards.GetOrCreateLayer(document, "WIPEOUT");
        List<ScWipeout> wipeouts = targets
            .Select(CreateWipeout)
            .ToList();

        UpdateModelspaceEntityGroups(document, wipeouts);
        document.Selection.ResetSelection(document.Entities);
        document.MarkDirty();
        AddSummaryFieldsIfAvailable(nodData, targets.Count, wipeouts.Count);
        return new WipeoutCornerResult(
            true,
            targets.Count,
            wipeouts.Count,
            "Wiped out " + wipeouts.Count.ToString(CultureInfo.InvariantCulture) +
            " top-of-concrete corner surrogates.");
    }

    /// <summary>
    /// Both conditions must hold, so an open 20-vertex polyline or a closed one with 19 or 21
    /// vertices is skipped.
    /// </summary>
    private static bool IsTopOfConcreteSurrogate(ScPolyline polyline)
    {
        return polyline.IsClosed &&
               polyline.Vertices.Count == 20;
    }

    private static ScWipeout CreateWipeout(ScPolyline target)
    {
        ScWipeout wipeout = new(target.Vertices, "WIPEOUT", "BYLAYER", "CONTINUOUS", -1f);
        wipeout.SetXData(new CadXData
        {
            ApplicationName = WipeoutCornerTag,
            Items =
            [
                CadXDataItem.FromString(AdditionalSurrogateWipeoutClassVersion),
                CadXDataItem.FromString("2"),
                CadXDataItem.FromString(target.LayerName),
                CadXDataItem.FromDouble(GetCenter(target.Vertices).PreciseX),
                CadXDataItem.FromDouble(GetCenter(target.Vertices).PreciseY)
            ]
        });
        return wipeout;
    }

    private static ScPoint GetCenter(IReadOnlyList<ScPoint> vertices)
    {
        // The empty case is unreachable from ProcessWipeouts, because every target has 20
        // vertices.
        if (vertices.Count == 0) return new ScPoint(0, 0, 0);
        // The centre is the plain mean of the vertices, e.g. (0,0), (2,0), (2,2), (0,2) gives
        // (1,1). The Z value is always 0.
        return new ScPoint(
            vertices.Average(point => point.PreciseX),
            vertices.Average(point => point.PreciseY),
            0);
    }

    private static void UpdateModelspaceEntityGroups(CadDrawing document, IReadOnlyList<ScWipeout> wipeouts)
    {
        // The entities are copied first so that removing them does not change the sequence being
        // walked.
        List<ScEntity> existingEntities = document.Entities.ToList();
        List<ScEntity> existingSurvData = existingEntities
            .Where(entity => AdditionalSurrogateWipeoutLayerNameSet.Contains(entity.LayerName))
            .ToList();
        HashSet<ScEntity> existingSurvDataSet = new(existingSurvData);
        List<ScEntity> nonEphemeralEntities = existingEntities
            .Where(entity => !existingSurvDataSet.Contains(entity))
            .ToList();
        // Every entity is removed and then re-added in three groups. For example, [A (listed
        // layer), B, C] plus new wipeout W becomes [B, C, W, A].
        foreach (ScEntity entity in existingEntities)
        {
            document.RemoveEntity(entity);
        }

        foreach (ScEntity entity in nonEphemeralEntities)
        {
            document.AddEntityInternal(entity);
        }

        foreach (ScWipeout wipeout in wipeouts)
        {
            document.AddEntityInternal(wipeout);
        }

        foreach (ScEntity entity in existingSurvData)
        {
            document.AddEntityInternal(entity);
        }
    }

    private static void AddSummaryFieldsIfAvailable(
        CadNodSidecarData? nodData,
        int targetCount,
        int wipeoutCount)
    {
        // The summary dictionary uses case-insensitive keys. LastRunUtc uses the round-trip "O"
        // format. Status is "Complete" whenever at least one wipeout was made.
        if (nodData == null) return;
        SidecarStore.StoreValueSet(
            nodData,
            WipeoutCornerTag,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ClassVersion"] = AdditionalSurrogateWipeoutClassVersion,
                ["Status"] = wipeoutCount > 0 ? "Complete" : "NoOp",
                ["FoundCount"] = targetCount.ToString(CultureInfo.InvariantCulture),
                ["WipedOutCount"] = wipeoutCount.ToString(CultureInfo.InvariantCulture),
                ["LastRunUtc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            },
            true);
    }
}
