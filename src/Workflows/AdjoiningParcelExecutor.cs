using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;
using PolylineMath = Geometry.PolylineMath;

namespace Workflows;

/// <summary>
/// Holds one LabelFactory, which is why the label-creating methods are instance methods; every
/// other method is static and works only on the drawing and sidecar passed in.
/// </summary>
public sealed class AdjoiningParcelExecutor
{
    public const string AdjoiningRecordsKey = "AdjoiningParcelInfo";
    public const string AdjoiningCollectionKey = "AdjoiningParcels";
    public const string TempAdjoiningTextKey = "SeltaNoCustomData_TEXT";
    /// <summary>
    /// Grid size in drawing units for edge keys in ExecuteAdjoiningParcelInfo and CreateTieLines,
    /// and the distance under which a point counts as touching a vertex or a line end in
    /// ContainsSegment and TouchesAnyLine.
    /// </summary>
    private const double CoordinateFingerprintPrecision = 0.05d;
    /// <summary>
    /// Half-width of the axis-aligned box around an edge midpoint inside which a label text wins
    /// outright in ResolveAdjoiningPlanNumber, before the radius search runs.
    /// </summary>
    private const double EndpointPreservationTolerance = 0.1d;
    /// <summary>
    /// Largest distance from an edge midpoint at which ResolveAdjoiningPlanNumber still accepts the
    /// nearest label.
    /// </summary>
    private const double NearbyLabelSearchRadius = 5d;
    /// <summary>
    /// Grid used by SnapToFingerprint when keying segments for the consolidation boundary; it is
    /// much finer than CoordinateFingerprintPrecision, so only nearly identical edges merge there.
    /// </summary>
    private const double ConsolidationBoundaryFingerprintPrecision = 0.001d;
    /// <summary>
    /// Largest gap between first and last vertex that GeometryOps.IsPolygonClosed accepts, both
    /// during validation and when NormalizeClosedBoundary flags a lot as closed.
    /// </summary>
    private const double ClosureTolerance = 0.01d;
    /// <summary>
    /// Share of a tie line's length that must lie on a resultant lot edge before
    /// RemoveTieLinesAlongLots drops it; lots on the jG layer use 0.5 instead.
    /// </summary>
    private const double ConsolidationBoundaryOverlapRatio = 0.95d;
    private const string ConsolidationBoundaryKey = "AdjParcelInfoConsolidationBoundary";
    private readonly LabelFactory labelFactory = new();

    /// <summary>
    /// Checks in order that something was picked, that it is an ScPolyline and that its ends meet
    /// within ClosureTolerance; the first failing check chooses the message. The out polyline stays
    /// null on every failure path.
    /// </summary>
    public static bool TryValidateSelection(ScEntity? entity, AdjoiningParcelInfoDialogSnapshot snapshot, out ScPolyline? polyline, out string message)
    {
        polyline = null;
        if (entity is null)
        {
            message = StringTable.ciB();
            return false;
        }

        if (entity is not ScPolyline closedPolyline)
        {
            message = StringTable.cib();
            return false;
        }

        if (!GeometryOps.IsPolygonClosed(closedPolyline, ClosureTolerance))
        {
            message = StringTable.ciC();
            return false;
        }

        polyline = closedPolyline;
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Single-lot form. It wraps the lot in a one-element list, so it behaves exactly like the list
    /// overload with Count 1, including use of the lot number typed in the snapshot.
    /// </summary>
    public AdjoiningParcelInfoExecutionResult Execute(
        CadDrawing document,
        CadNodSidecarData sidecar,
        ScPolyline selectedLot,
        AdjoiningParcelInfoDialogSnapshot snapshot)
    {
        return Execute(document, sidecar, [selectedLot], snapshot);
    }

    /// <summary>
    /// Every lot is validated before the drawing is touched, so a bad lot fails the call with no
    /// changes and no undo checkpoint.
    /// </summary>
    public AdjoiningParcelInfoExecutionResult Execute(
        CadDrawing document,
        CadNodSidecarData sidecar,
        IReadOnlyList<ScPolyline> selectedLots,
        AdjoiningParcelInfoDialogSnapshot snapshot)
    {
        if (selectedLots.Count == 0)
        {
            return AdjoiningParcelInfoExecutionResult.Fail(StringTable.cic());
        }

        foreach (var lot in selectedLots)
        {
            if (!TryValidateSelection(lot, snapshot, out _, out var validationMessage))
            {
                return AdjoiningParcelInfoExecutionResult.Fail(validationMessage);
            }
        }

        // The checkpoint comes before the first change, so everything from closing lots to the
        // last sidecar write can be undone as one step.
        document.RecordUndoCheckpoint();
        foreach (var lot in selectedLots)
        {
            // A lot can pass validation while still flagged open, because its ends merely meet.
            // Setting the flag here lets the later IsClosed filters treat it as a lot.
            NormalizeClosedBoundary(lot);
        }

        EnsureStandardLayers(document, true);
        // Clears lines and labels from an earlier run on the bvy and bbI layers, so running twice
        // does not stack duplicates.
        RemoveExistingAdjoiningArtifacts(document);
        ParcelSketchService.CleanTextStrings(document);
        // Moves other closed polylines onto the jG layer and numbers them.
        // ExecuteAdjoiningParcelInfo and CreateTieLines look only at closed jG polylines, so
        // neighbours must be normalized before edges are matched.
        NormalizeLotPolylines(document, sidecar, snapshot);

        var resolved = new List<(ScPolyline Lot, string LotNumber, string Claimant, string Survey)>();
        foreach (var selection in selectedLots)
        {
            var info = ResolveLotInfo(document, selection);
            LotInfoBuilder.TryReadLotInfo(selection, out var lotInfo);
            // A typed lot number applies only when a single lot is selected. With several lots,
            // each number comes from text inside the lot or from its XData, since one typed number
            // cannot name them all.
            var userLotNumber = selectedLots.Count == 1 ? snapshot.LotNumber : string.Empty;
            // FirstNonEmpty takes the first non-blank candidate, trimmed: for example ("", " 12 ",
            // "7") gives "12".
            var lotNumber = FirstNonEmpty(userLotNumber, info.LotNumber, lotInfo.LotNumber);
            var claimant = FirstNonEmpty(info.Claimant, lotInfo.Claimant, StringTable.BBk());
            // The survey comes from the dialog value, then survey text inside the lot, then the
            // value already stored in the sidecar. It is written back so later lots and later
            // GetSurveyPlanValue calls see it.
            var survey = FirstNonEmpty(snapshot.SurveyNumber, info.SurveyNumber, GetSurveyPlanValue(sidecar, StringTable.vu()));
            if (string.IsNullOrWhiteSpace(lotNumber))
            {
                return AdjoiningParcelInfoExecutionResult.Fail(StringTable.ciD());
            }

            if (!string.IsNullOrWhiteSpace(survey))
            {
                StoreSurveyPlanValue(sidecar, StringTable.vu(), survey);
            }

            // The number and claimant go into the lot's XData before cleanup can remove the texts
            // they were read from.
            ApplyLotInfoAnnotation(document, selection, lotNumber, claimant);
            // Lots with positive signed area (counterclockwise) are reversed, so edges are walked
            // clockwise when lines, records and corner orders are built from vertex order.
            EnsureClockwise(selection);
            resolved.Add((selection, lotNumber, claimant, survey));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.PlotScale))
        {
            StoreSurveyPlanValue(sidecar, StringTable.cp(), snapshot.PlotScale);
        }

        // Existing number, claimant, survey and area texts are removed before new labels are made.
        // CreateAdjoiningParcelStyleNumberAreaLabel writes to two of these same layers (Wz and
        // hT), so doing this afterwards would delete the new labels.
        if (snapshot.PerformCleanup)
        {
            RemoveLotTextLabels(document);
        }

        var adjoiningRecords = new List<AdjoiningParcelSegmentRecord>();
        // The subject tuples drop the claimant; ExecuteAdjoiningParcelInfo needs only the lot, its
        // number and its survey for the plan labels.
        if (snapshot.AddAdjoiningParcelInformation)
        {
            adjoiningRecords.AddRange(ExecuteAdjoiningParcelInfo(document, sidecar, resolved.Select(item => (item.Lot, item.LotNumber, item.Survey)).ToList(), snapshot));
        }

        var subjectLabelCount = 0;
        if (snapshot.LabelParcelNumberAndArea)
        {
            foreach (var (lot, lotNumber, _, _) in resolved)
            {
                subjectLabelCount += CreateAdjoiningParcelStyleNumberAreaLabel(document, sidecar, lot, lotNumber);
            }
        }

        // Cleanup runs after labels and adjoining lines exist. RemoveUnselectedLots deletes lot
        // text only when it is not inside a kept lot, and RemoveTieLinesAlongLots judges tie lines
        // against the lots that remain.
        if (snapshot.PerformCleanup)
        {
            RemoveUnselectedLots(document, selectedLots.Select(lot => lot.Id).ToHashSet());
            RemoveNonStandardEntities(document);
            RemoveClaimantLayerEntities(document);
            RemoveTieLinesAlongLots(document);
        }

        // Old corner labels are cleared only when new ones will be drawn; otherwise existing
        // corner numbers stay as they are.
        if (snapshot.LabelCornerNumbers)
        {
            RemoveCornerNumberLabels(document);
        }

        var cornerNumberCount = 0;
        if (snapshot.LabelCornerNumbers)
        {
            foreach (var (lot, lotNumber, _, _) in resolved)
            {
                cornerNumberCount += CreateCornerNumberLabels(document, sidecar, lot, lotNumber);
            }
        }

        // In this path monuments go only on vertices of the selected lots, because resultant lots
        // are excluded by the false argument.
        var monumentCount = snapshot.AddCornerMonuments ? AddCornerMonuments(document, sidecar, selectedLots, false) : 0;
        // The boundary is built after ExecuteAdjoiningParcelInfo because CollectOuterSegments
        // reads the bvy lines it drew. The short-circuit skips the attempt when the option is off.
        var createConsolidationBoundary = snapshot.CreateConsolidationBoundary
            && TryCreateOuterEdgeConsolidationBoundary(document, selectedLots);
        // The created or not-created outcome is recorded whenever the option was requested,
        // including when the boundary could not be built.
        if (snapshot.CreateConsolidationBoundary)
        {
            StoreConsolidationBoundaryCleanup(sidecar, createConsolidationBoundary);
        }

        // resolved is non-empty here: selectedLots had at least one lot, and each lot either added
        // an entry or returned a failure.
        var (primaryLot, primaryLotNumber, primaryClaimant, primarySurvey) = resolved[0];
        var lotNumberList = string.Join(StringTable.iR(), resolved.Select(item => item.LotNumber));
        // With several lots no single lot is passed, so the stored id and handle are empty and the
        // lot-number field carries the joined list.
        StoreAdjoiningParcelInfoStyleSidecarData(
            sidecar,
            resolved.Count == 1 ? primaryLot : null,
            snapshot,
            resolved.Count == 1 ? primaryLotNumber : lotNumberList,
            primaryClaimant,
            primarySurvey,
            adjoiningRecords,
            monumentCount);

        // Written after the shared value set, so for a multi-lot run the ids and handles of all
        // selected lots, joined in selection order, are the last values stored under those keys.
        if (resolved.Count > 1)
        {
            SidecarStore.StoreValueSet(
                sidecar,
                StringTable.cid(),
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [StringTable.CVD()] = string.Join(StringTable.BBj(), selectedLots.Select(lot => lot.Id.ToString())),
                    [StringTable.Hn()] = string.Join(StringTable.BBj(), selectedLots.Select(lot => lot.EnsureHandle())),
                },
                true);
        }

        document.MarkDirty();
        // With three lots numbered 1, 2 and 5, the message embeds the count 3 and the joined list;
        // with one lot, only the prefixed number.
        var lotDescription = resolved.Count != 1
            ? $"{resolved.Count}{StringTable.ciE()}{lotNumberList}{StringTable.Bbb()}"
            : StringTable.bSQ() + primaryLotNumber;
        return AdjoiningParcelInfoExecutionResult.Succeed(
            primaryLot,
            lotNumberList,
            adjoiningRecords.Count,
            subjectLabelCount,
            cornerNumberCount,
            monumentCount,
            $"{StringTable.cie()}{lotDescription}{StringTable.aRG()}{adjoiningRecords.Count}{StringTable.ciF()}");
    }

    /// <summary>
    /// In this auto-sketch path, lots are checked only for a non-empty list and the adjoining step
    /// always runs. Lots without a number get a generated one instead of failing. When
    /// parcel-number labels are off, resultant lots are traced from lot-number texts and labelled
    /// instead.
    /// </summary>
    public AutoSketchAdjoiningExecutionResult Execute(
        CadDrawing document,
        CadNodSidecarData sidecar,
        IReadOnlyList<ScPolyline> selectedLots,
        string recordLotNumber,
        string plotScale,
        bool labelCornerNumbers,
        bool labelParcelNumberAndArea,
        bool createConsolidationBoundary,
        bool performCleanup,
        bool addCornerMonuments)
    {
        if (selectedLots.Count == 0)
        {
            return AutoSketchAdjoiningExecutionResult.CreateFailure(StringTable.cif());
        }

        document.RecordUndoCheckpoint();
        EnsureStandardLayers(document, false);
        RemoveExistingAdjoiningArtifacts(document);

        if (!string.IsNullOrWhiteSpace(plotScale))
        {
            StoreSurveyPlanValue(sidecar, StringTable.cp(), plotScale);
        }

        // A snapshot is built from the parameters so that NormalizeLotPolylines and
        // ExecuteAdjoiningParcelInfo, which take a snapshot, can be reused unchanged.
        var snapshot = new AdjoiningParcelInfoDialogSnapshot(
            true,
            labelParcelNumberAndArea,
            createConsolidationBoundary,
            labelCornerNumbers,
            addCornerMonuments,
            performCleanup,
            recordLotNumber,
            plotScale,
            $"{selectedLots.Count}{StringTable.ciG()}",
            string.Empty,
            string.Empty,
            StringTable.cig());

        NormalizeLotPolylines(document, sidecar, snapshot);
        // Corner labels are cleared here even when labelCornerNumbers is false, so no stale
        // numbering survives the rebuild.
        RemoveCornerNumberLabels(document);

        var adjoiningRecords = new List<AdjoiningParcelSegmentRecord>();
        var subjectLabelCount = 0;
        var cornerLabelCount = 0;
        var processedCount = 0;
        var selectedIds = new HashSet<Guid>();
        foreach (var selectedId in selectedLots.Select(lot => lot.Id))
        {
            selectedIds.Add(selectedId);
        }

        var resolvedLots = new List<(ScPolyline Lot, string LotNumber, string Survey)>();
        // Iterates a filtered copy: lots no longer in the drawing are skipped and not counted, so
        // processedCount can be smaller than selectedLots.Count.
        foreach (var selection in selectedLots.Where(lot => document.Entities.Contains(lot)).ToList())
        {
            var info = ResolveLotInfo(document, selection);
            LotInfoBuilder.TryReadLotInfo(selection, out var lotInfo);
            // The fallback number uses a 1-based running count of processed lots: the third lot
            // without a number gets the ciH prefix followed by 3.
            var lotNumber = FirstNonEmpty(info.LotNumber, lotInfo.LotNumber, $"{StringTable.ciH()}{processedCount + 1}");
            var claimant = FirstNonEmpty(info.Claimant, lotInfo.Claimant, StringTable.BBk());
            var survey = FirstNonEmpty(recordLotNumber, info.SurveyNumber, GetSurveyPlanValue(sidecar, StringTable.vu()));
            if (!string.IsNullOrWhiteSpace(survey))
            {
                StoreSurveyPlanValue(sidecar, StringTable.vu(), survey);
            }

            ApplyLotInfoAnnotation(document, selection, lotNumber, claimant);
            EnsureClockwise(selection);
            resolvedLots.Add((selection, lotNumber, survey));
            processedCount++;
        }

        adjoiningRecords.AddRange(ExecuteAdjoiningParcelInfo(document, sidecar, resolvedLots, snapshot));
        // Taken from the records ExecuteAdjoiningParcelInfo returned, before any later step runs;
        // see HasUnmatchedSegments.
        var hasUnmatchedSegments = HasUnmatchedSegments(adjoiningRecords);

        foreach (var (lot, lotNumber, _) in resolvedLots)
        {
            if (labelParcelNumberAndArea)
            {
                subjectLabelCount += CreateAdjoiningParcelStyleNumberAreaLabel(document, sidecar, lot, lotNumber);
            }

            if (labelCornerNumbers)
            {
                cornerLabelCount += CreateCornerNumberLabels(document, sidecar, lot, lotNumber);
            }
        }

        var resultantLotCount = 0;
        var resultantParcelLabelCount = 0;
        var resultantCornerLabelCount = 0;
        // Resultant tracing replaces the subject number and area labels. It runs only when those
        // labels were not requested, and it deletes everything on the bhL, Wz and hT layers before
        // labelling resultant lots.
        if (!labelParcelNumberAndArea)
        {
            var autoSketchProcessing = ProcessAutoSketchResultant(document, sidecar);
            resultantLotCount = autoSketchProcessing.ResultantLotCount;
            resultantParcelLabelCount = autoSketchProcessing.ParcelLabelCount;
            resultantCornerLabelCount = autoSketchProcessing.CornerLabelCount;
        }

        // Runs unconditionally in this path, unlike the dialog path; entities on the layers this
        // class writes to survive.
        RemoveNonStandardEntities(document);
        // Monuments are placed after ProcessAutoSketchResultant has cleared the bhL layer they are
        // drawn on, so they are not lost. Resultant lots get monuments only when tracing ran.
        var monumentCount = addCornerMonuments ? AddCornerMonuments(document, sidecar, selectedLots, !labelParcelNumberAndArea) : 0;
        RemoveClaimantLayerEntities(document);
        if (performCleanup)
        {
            RemoveUnselectedLots(document, selectedIds);
        }

        // Tie lines are pruned against the lots and resultant lots that remain after cleanup.
        RemoveTieLinesAlongLots(document);
        var boundaryCreated = createConsolidationBoundary && TryCreateOuterEdgeConsolidationBoundary(document, selectedLots);
        if (createConsolidationBoundary)
        {
            StoreAutoSketchConsolidationBoundaryResult(sidecar, boundaryCreated);
        }

        var parcelLabelTotal = subjectLabelCount + resultantParcelLabelCount;
        var cornerLabelTotal = cornerLabelCount + resultantCornerLabelCount;
        StoreAutoSketchSidecarData(
            sidecar,
            processedCount,
            labelCornerNumbers,
            labelParcelNumberAndArea,
            createConsolidationBoundary,
            performCleanup,
            addCornerMonuments,
            adjoiningRecords.Count,
            parcelLabelTotal,
            cornerLabelTotal,
            resultantLotCount,
            monumentCount);

        document.MarkDirty();
        var message = $"{StringTable.cih()}{processedCount}{StringTable.ciI()}{adjoiningRecords.Count}{StringTable.cii()}{resultantLotCount}{StringTable.aRH()}";
        return AutoSketchAdjoiningExecutionResult.Create(processedCount, adjoiningRecords.Count, parcelLabelTotal, cornerLabelTotal, resultantLotCount, monumentCount, hasUnmatchedSegments, message);
    }

    /// <summary>
    /// Writes the run's settings and results as one value set, then rebuilds the JSON collection of
    /// segment records. Boolean options are stored as "true" or "false", and an empty snapshot plot
    /// scale keeps the value already in the sidecar.
    /// </summary>
    public void StoreAdjoiningParcelInfoStyleSidecarData(
        CadNodSidecarData sidecar,
        ScPolyline? selectedLot,
        AdjoiningParcelInfoDialogSnapshot snapshot,
        string lotNumber,
        string claimant,
        string surveyNumber,
        IReadOnlyList<AdjoiningParcelSegmentRecord>? adjoiningRecords = null,
        int cornerMonumentCount = 0)
    {
        // With no single lot the selection text comes from the snapshot; with one lot the stored
        // text names that lot's number when it has one.
        SidecarStore.StoreValueSet(
            sidecar,
            StringTable.cid(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] = StringTable.JF(),
                [StringTable.bWe()] = StringTable.cid(),
                [StringTable.cI()] = snapshot.AddAdjoiningParcelInformation.ToString().ToLowerInvariant(),
                [StringTable.cJ()] = snapshot.LabelParcelNumberAndArea.ToString().ToLowerInvariant(),
                [StringTable.cK()] = snapshot.CreateConsolidationBoundary.ToString().ToLowerInvariant(),
                [StringTable.cL()] = snapshot.LabelCornerNumbers.ToString().ToLowerInvariant(),
                [StringTable.cM()] = snapshot.AddCornerMonuments.ToString().ToLowerInvariant(),
                [StringTable.cN()] = snapshot.PerformCleanup.ToString().ToLowerInvariant(),
                [StringTable.ciJ()] = snapshot.PerformCleanup.ToString().ToLowerInvariant(),
                [StringTable.cij()] = snapshot.LabelCornerNumbers.ToString().ToLowerInvariant(),
                [StringTable.ciK()] = snapshot.LabelParcelNumberAndArea.ToString().ToLowerInvariant(),
                [StringTable.vu()] = surveyNumber,
                [StringTable.cp()] = string.IsNullOrWhiteSpace(snapshot.PlotScale) ? GetSurveyPlanValue(sidecar, StringTable.cp()) : snapshot.PlotScale,
                [StringTable.cR()] = selectedLot is null
                    ? snapshot.SelectionInfo
                    : StringTable.cik() + (string.IsNullOrWhiteSpace(lotNumber) ? string.Empty : StringTable.ciL() + lotNumber + StringTable.Bbb()),
                [StringTable.cS()] = lotNumber,
                [StringTable.jC()] = claimant,
                [StringTable.CVD()] = selectedLot?.Id.ToString() ?? string.Empty,
                [StringTable.Hn()] = selectedLot?.EnsureHandle() ?? string.Empty,
                [StringTable.cil()] = StringTable.bLc(),
                [StringTable.ciM()] = StringTable.cim(),
                [StringTable.ciN()] = (adjoiningRecords?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                [StringTable.bSK()] = cornerMonumentCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.boR()] = StringTable.JF(),
                [StringTable.bSH()] = StringTable.cin(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(),
            },
            true);

        if (!string.IsNullOrWhiteSpace(snapshot.PlotScale))
        {
            StoreSurveyPlanValue(sidecar, StringTable.cp(), snapshot.PlotScale);
        }

        // Works on a deep copy of the stored array, so filtering and appending do not touch nodes
        // still attached to the sidecar's array.
        var records = GetAdjoiningParcelCollection(sidecar);
        // New records replace older records of the same single lot, as matched by
        // IsSubjectLotRecord. With several lots selectedLot is null, nothing is removed and the
        // new records are appended. With no new records the existing collection is written back as
        // it was.
        if (adjoiningRecords is not null && adjoiningRecords.Count > 0)
        {
            // Each kept node is cloned again because a System.Text.Json node can have only one
            // parent, and adding one that already has a parent throws.
            records = new JsonArray(records.Where(node => !IsSubjectLotRecord(node, selectedLot)).Select(node => node?.DeepClone()).ToArray());
            foreach (var record in adjoiningRecords)
            {
                records.Add(record.ToJsonObject());
            }
        }

        sidecar.SeltaNoData[StringTable.ciO()] = records;
    }

    /// <summary>
    /// The jG and jF layers, plus jq when asked, go through LayerStandards.ResolveLayer; the other
    /// eight are imported through AddLayer with fixed colour and linetype names.
    /// </summary>
    private static void EnsureStandardLayers(CadDrawing document, bool includeConsolidationLayer)
    {
        LayerStandards.ResolveLayer(document.Layers, StringTable.jG());
        LayerStandards.ResolveLayer(document.Layers, StringTable.jF());
        if (includeConsolidationLayer)
        {
            LayerStandards.ResolveLayer(document.Layers, StringTable.jq());
        }

        AddLayer(document, StringTable.bvy(), StringTable.ChC(), StringTable.bHv());
        AddLayer(document, StringTable.bbI(), StringTable.bhF(), StringTable.bHv());
        AddLayer(document, StringTable.bnZ(), StringTable.bHV(), StringTable.bhJ());
        AddLayer(document, StringTable.Wz(), StringTable.bhG(), StringTable.bHv());
        AddLayer(document, StringTable.jC(), StringTable.bhf(), StringTable.bHv());
        AddLayer(document, StringTable.vu(), StringTable.bHV(), StringTable.bHv());
        AddLayer(document, StringTable.hT(), StringTable.bHV(), StringTable.bHv());
        AddLayer(document, StringTable.CgJ(), StringTable.bhe(), StringTable.bHv());
    }

    /// <summary>
    /// Imports a layer definition with the given colour and linetype names and a line weight of -1;
    /// how an existing name is handled is left to ImportLayer.
    /// </summary>
    private static void AddLayer(CadDrawing document, string layerName, string color, string lineType)
    {
        document.Layers.ImportLayer(new CadLayer(layerName, color, lineType, -1f));
    }

    /// <summary>
    /// Deletes every entity on the bvy and bbI layers, where ExecuteAdjoiningParcelInfo puts
    /// adjoining lines and their lot labels. ToList takes a snapshot first, so removal does not
    /// disturb the enumeration.
    /// </summary>
    private static void RemoveExistingAdjoiningArtifacts(CadDrawing document)
    {
        foreach (var entity in document.Entities
                     .Where(entity => entity.LayerName.Equals(StringTable.bvy(), StringComparison.OrdinalIgnoreCase)
                         || entity.LayerName.Equals(StringTable.bbI(), StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            document.RemoveEntity(entity);
        }
    }

    /// <summary>
    /// Numbers loose closed polylines as lots. Consolidation boundaries, resultant lots and bhL
    /// polylines (monument circles are closed polylines on that layer) are filtered out so they are
    /// not renumbered as lots.
    /// </summary>
    private void NormalizeLotPolylines(CadDrawing document, CadNodSidecarData sidecar, AdjoiningParcelInfoDialogSnapshot snapshot)
    {
        var lotIndex = 0;
        foreach (var polyline in document.Entities.OfType<ScPolyline>()
                     .Where(polyline => polyline.IsClosed
                         && !IsGeneratedConsolidationBoundary(polyline)
                         && !IsResultantLayer(polyline.LayerName)
                         && !polyline.LayerName.Equals(StringTable.bhL(), StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            // Lots already on the lot layer with readable lot info are left untouched. Every other
            // closed polyline, apart from generated boundaries, monuments and resultant lots, is
            // moved onto the lot layer and numbered.
            if (polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase)
                && LotInfoBuilder.TryReadLotInfo(polyline, out _))
            {
                continue;
            }

            var info = ResolveLotInfo(document, polyline);
            LotInfoBuilder.TryReadLotInfo(polyline, out var lotInfo);
            // lotIndex counts only the polylines re-layered here: two unlabelled polygons get the
            // ciH prefix with 1 and 2, whatever comes before them in the entity list.
            var lotNumber = FirstNonEmpty(info.LotNumber, lotInfo.LotNumber, $"{StringTable.ciH()}{lotIndex + 1}");
            var claimant = FirstNonEmpty(info.Claimant, lotInfo.Claimant, StringTable.BBk());
            polyline.SetLayerName(StringTable.jG());
            ApplyLotInfoAnnotation(document, polyline, lotNumber, claimant);
            lotIndex++;
            if (!string.IsNullOrWhiteSpace(info.SurveyNumber))
            {
                // A survey number found inside any normalized lot overwrites the stored value, so
                // with several such lots the last one found wins.
                StoreSurveyPlanValue(sidecar, StringTable.vu(), info.SurveyNumber);
            }
        }
    }

    /// <summary>
    /// Selected lots are kept by Id, and every other closed jG polyline is removed with its lot
    /// texts. The keep list is not limited to closed jG polylines, so labels inside any selected
    /// polyline are spared.
    /// </summary>
    private static void RemoveUnselectedLots(CadDrawing document, IReadOnlySet<Guid> selectedIds)
    {
        var lotsToRemove = document.Entities.OfType<ScPolyline>()
            .Where(polyline => !selectedIds.Contains(polyline.Id)
                && polyline.IsClosed
                && polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var lotsToKeep = document.Entities.OfType<ScPolyline>()
            .Where(polyline => selectedIds.Contains(polyline.Id))
            .ToList();
        RemoveLotsAndTheirLabels(document, lotsToRemove, lotsToKeep);
    }

    /// <summary>
    /// Label ids are collected first and removed afterwards, so the entity list is not changed
    /// during enumeration. A text lying inside both a removed lot and a kept lot, as where lots
    /// overlap, stays.
    /// </summary>
    private static void RemoveLotsAndTheirLabels(CadDrawing document, IReadOnlyList<ScPolyline> lotsToRemove, IReadOnlyList<ScPolyline> lotsToKeep)
    {
        var labelIds = new HashSet<Guid>();
        foreach (var lot in lotsToRemove)
        {
            foreach (var text in document.Entities.OfType<ScText>())
            {
                if (IsLotTextLayer(text)
                    && PolylineMath.IsPointInside(lot, text.InsertionPoint)
                    && !lotsToKeep.Any(keptLot => PolylineMath.IsPointInside(keptLot, text.InsertionPoint)))
                {
                    labelIds.Add(text.Id);
                }
            }
        }

        foreach (var entity in document.Entities.Where(entity => labelIds.Contains(entity.Id)).ToList())
        {
            document.RemoveEntity(entity);
        }

        foreach (var lot in lotsToRemove)
        {
            document.RemoveEntity(lot);
        }
    }

    /// <summary>
    /// Removes every text on the four lot text layers (see IsLotTextLayer) anywhere in the drawing,
    /// not only inside selected lots.
    /// </summary>
    private static void RemoveLotTextLabels(CadDrawing document)
    {
        foreach (var entity in document.Entities.OfType<ScText>().Where(IsLotTextLayer).Cast<ScEntity>().ToList())
        {
            document.RemoveEntity(entity);
        }
    }

    /// <summary>
    /// Matches both the per-lot corner layers built in CreateCornerNumberLabels (the bVt prefix
    /// plus a lot's layer name) and the aIR layer.
    /// </summary>
    private static void RemoveCornerNumberLabels(CadDrawing document)
    {
        foreach (var entity in document.Entities.OfType<ScText>()
                     .Where(text => text.LayerName.StartsWith(StringTable.bVt(), StringComparison.OrdinalIgnoreCase)
                         || text.LayerName.Equals(StringTable.aIR(), StringComparison.OrdinalIgnoreCase))
                     .Cast<ScEntity>()
                     .ToList())
        {
            document.RemoveEntity(entity);
        }
    }

    /// <summary>
    /// Deletes each visible entity that is not on a listed layer and leaves hidden entities alone.
    /// It then freezes the bvy layer, so adjoining lines stay in the drawing but are not shown.
    /// </summary>
    private static void RemoveNonStandardEntities(CadDrawing document)
    {
        var keptLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.bnZ(),
            StringTable.bbI(),
            StringTable.hT(),
            StringTable.jC(),
            StringTable.bhL(),
            StringTable.aIR(),
            StringTable.CgJ(),
            StringTable.Cgj(),
            StringTable.jG(),
            StringTable.Wz(),
            StringTable.jF(),
            StringTable.bvy(),
        };

        foreach (var entity in document.Entities.Where(entity => document.IsEntityVisible(entity) && !keptLayers.Contains(entity.LayerName)).ToList())
        {
            document.RemoveEntity(entity);
        }

        var adjoiningLayer = document.Layers.FindLayer(StringTable.bvy());
        // When SetLayerFrozen returns false, the flag is set on the layer object directly and the
        // drawing is marked dirty, so the layer ends up frozen either way.
        if (adjoiningLayer is not null && !document.SetLayerFrozen(adjoiningLayer, true))
        {
            adjoiningLayer.IsFrozen = true;
            document.MarkDirty();
        }
    }

    private static void RemoveClaimantLayerEntities(CadDrawing document)
    {
        foreach (var entity in document.Entities.Where(entity => entity.LayerName.Equals(StringTable.jC(), StringComparison.OrdinalIgnoreCase)).ToList())
        {
            document.RemoveEntity(entity);
        }
    }

    /// <summary>
    /// Covers the Wz, jC, vu and hT text layers; used to pick labels for removal.
    /// </summary>
    private static bool IsLotTextLayer(ScText text)
    {
        return text.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase)
            || text.LayerName.Equals(StringTable.jC(), StringComparison.OrdinalIgnoreCase)
            || text.LayerName.Equals(StringTable.vu(), StringComparison.OrdinalIgnoreCase)
            || text.LayerName.Equals(StringTable.hT(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tracing reads lot-number texts on Wz, so it must run while they still exist. The cleanup
    /// then removes them along with bhL and hT entities before LabelResultantLots writes fresh
    /// labels on those layers. The reported corner-label count is 0; corner labels for traced lots
    /// are added inside TraceResultantLots and not counted separately.
    /// </summary>
    private AutoSketchResultantProcessingResult ProcessAutoSketchResultant(CadDrawing document, CadNodSidecarData sidecar)
    {
        var resultantLotCount = TraceResultantLots(document, sidecar);
        var removedCount = RemoveEntitiesOnLayers(document, new ArrayReadOnlyList<string>(new[] { StringTable.bhL(), StringTable.Wz(), StringTable.hT() }));
        var labelCount = LabelResultantLots(document, sidecar);
        var cornerLabelCount = 0;
        return new AutoSketchResultantProcessingResult(resultantLotCount, removedCount, labelCount, cornerLabelCount);
    }

    /// <summary>
    /// For each lot-number text on Wz, traces the enclosed region at the text's insertion point and
    /// adds it as a closed resultant polyline on jF. Texts whose cleaned number is blank are
    /// skipped. Texts whose trace fails or has fewer than 3 points are recoloured and left in
    /// place.
    /// </summary>
    private int TraceResultantLots(CadDrawing document, CadNodSidecarData sidecar)
    {
        var tracer = new PartitionTracer();
        var lotInfoBuilder = new LotInfoBuilder();
        var labelGenerator = new LabelGenerator();
        var tracedCount = 0;
        foreach (var text in document.Entities.OfType<ScText>()
                     .Where(text => text.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            // The cio pattern is removed case-insensitively and the remainder trimmed to get the
            // number.
            var lotNumber = Regex.Replace(text.TextString, StringTable.cio(), string.Empty, RegexOptions.IgnoreCase).Trim();
            if (string.IsNullOrWhiteSpace(lotNumber))
            {
                continue;
            }

            var trace = tracer.TracePartitionAt(document, text.InsertionPoint, false);
            if (!trace.Success || trace.Boundary.Count < 3)
            {
                text.SetProperties(text.LayerName, StringTable.bhe(), text.LineTypeName, text.LineWeight);
                continue;
            }

            LayerStandards.ResolveLayer(document.Layers, StringTable.jF());
            var resultantLot = new ScPolyline(trace.Boundary, StringTable.jF(), StringTable.bHx(), StringTable.bHv(), -1f, true, 0f, null, null);
            // The polyline stays in the drawing even if ApplyLotInfo then fails; only successes
            // get corner labels and are counted.
            document.AddEntityWithUndo(resultantLot);
            var options = new LotInfoCommandOptions(StringTable.WI(), StringTable.jF(), StringTable.apv(), lotNumber, StringTable.bAY(), true, false, StringTable.Bqh());
            if (lotInfoBuilder.ApplyLotInfo(document, sidecar, resultantLot, options, text.InsertionPoint).Succeeded)
            {
                // Text size scales with plot scale: the default 2 stays 2 at scale 1000 and
                // becomes 1 at 500.
                var textHeight = GetScaledTextSize(sidecar, StringTable.bTj(), 2f);
                labelGenerator.AddCornerNumberLabels(document, new SingleItemList<ScPolyline>(resultantLot), new LabelCornerNosOptions(StringTable.jF(), false, true), textHeight);
                tracedCount++;
            }
        }

        return tracedCount;
    }

    /// <summary>
    /// Labels every closed jF polyline, not only those traced in this run. A missing number falls
    /// back to bHP. A number starting with the bta prefix loses its first four characters, because
    /// the label method adds that prefix itself.
    /// </summary>
    private int LabelResultantLots(CadDrawing document, CadNodSidecarData sidecar)
    {
        var labelCount = 0;
        foreach (var lot in document.Entities.OfType<ScPolyline>()
                     .Where(polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            LotInfoBuilder.TryReadLotInfo(lot, out var lotInfo);
            var lotNumber = string.IsNullOrWhiteSpace(lotInfo.LotNumber) ? StringTable.bHP() : lotInfo.LotNumber;
            var labelNumber = lotNumber.StartsWith(StringTable.bta(), StringComparison.OrdinalIgnoreCase)
                ? lotNumber.Substring(4).Trim()
                : lotNumber;
            labelCount += CreateAdjoiningParcelStyleNumberAreaLabel(document, sidecar, lot, labelNumber);
        }

        return labelCount;
    }

    /// <summary>
    /// Returns how many entities were removed, counted from the snapshot list.
    /// </summary>
    private static int RemoveEntitiesOnLayers(CadDrawing document, IReadOnlyList<string> layerNames)
    {
        var layers = new HashSet<string>(layerNames, StringComparer.OrdinalIgnoreCase);
        var entities = document.Entities.Where(entity => layers.Contains(entity.LayerName)).ToList();
        foreach (var entity in entities)
        {
            document.RemoveEntity(entity);
        }

        return entities.Count;
    }

    /// <summary>
    /// The monument radius is half the plotted size in drawing units: scale 1000 and size 2 give
    /// 1000*2/1000/2 = 1, and scale 500 gives 0.5. Values are floored at 0.001, so a zero or
    /// negative setting still yields a tiny circle.
    /// </summary>
    private static int AddCornerMonuments(CadDrawing document, CadNodSidecarData sidecar, IReadOnlyList<ScPolyline> selectedLots, bool includeResultantLots)
    {
        var plotScale = GetSidecarDouble(sidecar, StringTable.cp(), 1000d);
        var monumentSize = GetSidecarDouble(sidecar, StringTable.bSD(), 2d);
        var radius = Math.Max(plotScale * monumentSize / 1000d / 2d, 0.001);
        AddLayer(document, StringTable.bhL(), StringTable.bHV(), StringTable.bHv());

        // Only selected lots still present, closed and on jG are used, so lots removed by cleanup
        // get no monuments.
        var lots = selectedLots
            .Where(lot => document.Entities.Contains(lot)
                && lot.IsClosed
                && lot.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (includeResultantLots)
        {
            lots.AddRange(document.Entities.OfType<ScPolyline>().Where(polyline => polyline.IsClosed && IsResultantLayer(polyline.LayerName)));
        }

        var placedVertices = new HashSet<string>(StringComparer.Ordinal);
        var monuments = new List<ScEntity>();
        foreach (var lot in lots)
        {
            foreach (var vertex in lot.Vertices)
            {
                // Each vertex key is rounded to 6 decimals, so a corner shared by neighbouring
                // lots gets one monument; points that differ only past the sixth decimal merge.
                var key = Math.Round(vertex.PreciseX, 6).ToString()
                    + StringTable.BBj()
                    + Math.Round(vertex.PreciseY, 6).ToString();
                if (placedVertices.Add(key))
                {
                    monuments.Add(CreateMonumentCircle(vertex, radius));
                }
            }
        }

        if (monuments.Count > 0)
        {
            AddEntitiesToDrawing(document, monuments);
        }

        return monuments.Count;
    }

    /// <summary>
    /// Approximates a circle as a closed 20-vertex polyline, one vertex every 18 degrees, starting
    /// at angle 0, directly to the right of the centre.
    /// </summary>
    private static ScPolyline CreateMonumentCircle(ScPoint center, double radius)
    {
        var points = new List<ScPoint>();
        for (var index = 0; index < 20; index++)
        {
            var angle = 2d * Math.PI * index / 20d;
            points.Add(new ScPoint(center.PreciseX + radius * Math.Cos(angle), center.PreciseY + radius * Math.Sin(angle), 0d));
        }

        return new ScPolyline(points, StringTable.bhL(), StringTable.bHx(), StringTable.bHv(), -1f, true, 0f, null, null);
    }

    /// <summary>
    /// True when any record has no matched adjoining polygon, meaning its adjoining number came
    /// from label text rather than from a shared-vertex lot match.
    /// </summary>
    private static bool HasUnmatchedSegments(IReadOnlyList<AdjoiningParcelSegmentRecord> adjoiningRecords)
    {
        return adjoiningRecords.Any(record => string.IsNullOrWhiteSpace(record.AdjoiningEntityId));
    }

    /// <summary>
    /// Builds one outer boundary around the selected lots. When outer segments exist, it traces the
    /// largest closed loop and falls back to a hull; when none exist, it uses the lots' own
    /// vertices. It returns false and leaves the drawing as it was if the result has fewer than 3
    /// points or near-zero area. Otherwise it replaces any earlier generated boundary.
    /// </summary>
    private static bool TryCreateOuterEdgeConsolidationBoundary(CadDrawing document, IReadOnlyList<ScPolyline> selectedLots)
    {
        var segments = CollectOuterSegments(document, selectedLots);
        List<ScPoint>? boundary;
        if (segments.Count <= 0)
        {
            boundary = BuildBoundaryFromLots(selectedLots);
        }
        else
        {
            boundary = TraceLargestLoop(segments) ?? BuildHullFromSegments(segments);
        }

        if (boundary is null || boundary.Count < 3 || Math.Abs(ComputeSignedArea(boundary)) <= 1e-9)
        {
            return false;
        }

        foreach (var entity in document.Entities.OfType<ScPolyline>().Where(IsGeneratedConsolidationBoundary).Cast<ScEntity>().ToList())
        {
            document.RemoveEntity(entity);
        }

        var consolidation = new ScPolyline(boundary, StringTable.jq(), StringTable.bHx(), StringTable.bHv(), -1f, true, 0f, null, null);
        EnsureClockwise(consolidation);
        // The ciP item marks the polyline as generated, so IsGeneratedConsolidationBoundary can
        // find and replace it next time; the last item records how many lots it encloses.
        consolidation.SetXData(new CadXData
        {
            ApplicationName = StringTable.bLc(),
            Items =
            [
                CadXDataItem.FromString(StringTable.ciP()),
                CadXDataItem.FromString(StringTable.cip()),
                CadXDataItem.FromLongInteger(selectedLots.Count),
            ],
        });
        document.AddEntityInternal(consolidation);
        return true;
    }

    /// <summary>
    /// Both the jq layer and the ciP marker in XData are required, so a hand-drawn polyline on jq
    /// is not treated as generated.
    /// </summary>
    private static bool IsGeneratedConsolidationBoundary(ScPolyline polyline)
    {
        if (polyline.LayerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            return polyline.XData.Items.Any(item => item.StringValue == StringTable.ciP());
        }

        return false;
    }

    /// <summary>
    /// Keys every bvy line and every edge of each closed selected lot by its undirected snapped
    /// endpoints. An edge shared by two selected lots is counted twice and dropped; an edge used
    /// once, or covered by a bvy line, is kept. Two squares sharing one side yield six kept edges.
    /// </summary>
    private static List<BoundarySegment> CollectOuterSegments(CadDrawing document, IReadOnlyList<ScPolyline> selectedLots)
    {
        var segmentsByKey = new Dictionary<string, SegmentTally>(StringComparer.Ordinal);
        foreach (var line in document.Entities.OfType<ScLine>().Where(line => line.LayerName.Equals(StringTable.bvy(), StringComparison.OrdinalIgnoreCase)))
        {
            AddSegment(segmentsByKey, new BoundarySegment(line.Start, line.End, SegmentSource.TempLine));
        }

        foreach (var lot in selectedLots.Where(lot => lot.IsClosed && lot.Vertices.Count >= 3))
        {
            for (var index = 0; index < lot.Vertices.Count; index++)
            {
                var start = lot.Vertices[index];
                var end = lot.Vertices[(index + 1) % lot.Vertices.Count];
                AddSegment(segmentsByKey, new BoundarySegment(start, end, SegmentSource.SubjectLot));
            }
        }

        return segmentsByKey.Values
            .Where(tally => tally.HasTempLine || tally.SubjectCount == 1)
            .Select(tally => tally.Segment)
            .ToList();
    }

    /// <summary>
    /// A bvy line always becomes the stored segment for its key. A lot edge is stored only as the
    /// first entry for a key that has no bvy line, and every lot edge increments SubjectCount.
    /// </summary>
    private static void AddSegment(Dictionary<string, SegmentTally> segmentsByKey, BoundarySegment segment)
    {
        var key = BuildSegmentKey(segment.Start, segment.End);
        if (!segmentsByKey.TryGetValue(key, out var tally))
        {
            tally = new SegmentTally(segment);
            segmentsByKey[key] = tally;
        }

        if (segment.Source == SegmentSource.TempLine)
        {
            tally.Segment = segment;
            tally.HasTempLine = true;
            return;
        }

        if (!tally.HasTempLine && tally.SubjectCount == 0)
        {
            tally.Segment = segment;
        }

        tally.SubjectCount++;
    }

    /// <summary>
    /// Traces loops repeatedly, each one consuming its segments from the working copy, and stops at
    /// the first failure. It returns the loop with the largest absolute area, or null when none
    /// closed.
    /// </summary>
    private static List<ScPoint>? TraceLargestLoop(IReadOnlyList<BoundarySegment> segments)
    {
        var remaining = segments.ToList();
        var loops = new List<List<ScPoint>>();
        while (remaining.Count > 0)
        {
            var loop = TraceLoop(remaining);
            if (loop is null || loop.Count < 3)
            {
                break;
            }

            loops.Add(loop);
        }

        return loops.OrderByDescending(loop => Math.Abs(ComputeSignedArea(loop))).FirstOrDefault();
    }

    /// <summary>
    /// Starts at the lowest-left endpoint and walks point to point, at each step taking the
    /// connected segment with the largest turn angle, until it returns within 0.001 of the start.
    /// It returns null on a dead end, on closing with fewer than 3 points, or when the guard runs
    /// out. Consumed segments stay removed from remaining even when it fails.
    /// </summary>
    private static List<ScPoint>? TraceLoop(List<BoundarySegment> remaining)
    {
        if (!TryFindStartSegment(remaining, out var startIndex, out var start, out var next))
        {
            return null;
        }

        remaining.RemoveAt(startIndex);
        List<ScPoint> loop = [start, next];
        var previous = start;
        var current = next;
        // Each step consumes one segment, so the count plus a margin bounds the walk even if no
        // point ever matches the start.
        var guard = remaining.Count + 5;
        while (remaining.Count > 0 && guard-- > 0)
        {
            if (!TryFindNextSegment(remaining, previous, current, out var nextIndex, out var endsAtCurrent))
            {
                return null;
            }

            var segment = remaining[nextIndex];
            remaining.RemoveAt(nextIndex);
            var point = endsAtCurrent ? segment.Start : segment.End;
            if (ArePointsClose(point, start))
            {
                if (loop.Count < 3)
                {
                    return null;
                }

                return loop;
            }

            loop.Add(point);
            previous = current;
            current = point;
        }

        return null;
    }

    /// <summary>
    /// Picks the lowest-left endpoint over all segments using IsLowerLeft and returns that
    /// segment's other end as the next point, so the walk leaves the extreme point along that
    /// segment.
    /// </summary>
    private static bool TryFindStartSegment(List<BoundarySegment> segments, out int index, out ScPoint start, out ScPoint next)
    {
        index = -1;
        start = default;
        next = default;
        for (var candidateIndex = 0; candidateIndex < segments.Count; candidateIndex++)
        {
            var segment = segments[candidateIndex];
            if (index == -1 || IsLowerLeft(segment.Start, start))
            {
                index = candidateIndex;
                start = segment.Start;
                next = segment.End;
            }

            if (index == -1 || IsLowerLeft(segment.End, start))
            {
                index = candidateIndex;
                start = segment.End;
                next = segment.Start;
            }
        }

        return index != -1;
    }

    /// <summary>
    /// Among segments touching current within 0.001, picks the one with the largest
    /// counterclockwise angle from the incoming direction. Angles lie in [0, 2π): straight on is 0,
    /// a 90° left turn is π/2 and a 90° right turn is 3π/2, so the sharpest right turn is
    /// preferred. When two angles are within 1e-9, the earlier candidate is kept.
    /// </summary>
    private static bool TryFindNextSegment(List<BoundarySegment> segments, ScPoint previous, ScPoint current, out int index, out bool endsAtCurrent)
    {
        index = -1;
        endsAtCurrent = false;
        var incoming = NormalizeDirection(current.PreciseX - previous.PreciseX, current.PreciseY - previous.PreciseY);
        var bestAngle = double.NegativeInfinity;
        for (var candidateIndex = 0; candidateIndex < segments.Count; candidateIndex++)
        {
            var segment = segments[candidateIndex];
            var startsHere = ArePointsClose(segment.Start, current);
            var endsHere = ArePointsClose(segment.End, current);
            if (!startsHere && !endsHere)
            {
                continue;
            }

            var other = startsHere ? segment.End : segment.Start;
            var outgoing = NormalizeDirection(other.PreciseX - current.PreciseX, other.PreciseY - current.PreciseY);
            if (Math.Abs(outgoing.X) <= double.Epsilon && Math.Abs(outgoing.Y) <= double.Epsilon)
            {
                continue;
            }

            var angle = ComputeTurnAngle(incoming, outgoing);
            if (index == -1 || angle > bestAngle + 1e-9)
            {
                index = candidateIndex;
                endsAtCurrent = endsHere;
                bestAngle = angle;
            }
        }

        return index != -1;
    }

    /// <summary>
    /// Used when loop tracing fails. Three or four distinct points are ordered by angle around
    /// their average; five or more go through ComputeConvexHull, which drops any concave corners.
    /// </summary>
    private static List<ScPoint>? BuildHullFromSegments(IReadOnlyList<BoundarySegment> segments)
    {
        var points = new List<ScPoint>();
        points.AddRange(segments.SelectMany(segment => new[] { segment.Start, segment.End }));
        var distinctPoints = RemoveDuplicatePoints(new ListReadOnlyWrapper<ScPoint>(points));
        if (distinctPoints.Count < 3)
        {
            return null;
        }

        if (distinctPoints.Count < 5)
        {
            return SortByAngleAroundCenter(distinctPoints);
        }

        return ComputeConvexHull(distinctPoints);
    }

    /// <summary>
    /// When there are no outer segments, one closed lot returns a copy of its vertices, several
    /// lots return the convex hull of all their vertices, and none returns null.
    /// </summary>
    private static List<ScPoint>? BuildBoundaryFromLots(IReadOnlyList<ScPolyline> selectedLots)
    {
        var closedLots = selectedLots.Where(lot => lot.IsClosed && lot.Vertices.Count >= 3).ToList();
        if (closedLots.Count == 0)
        {
            return null;
        }

        if (closedLots.Count != 1)
        {
            var points = new List<ScPoint>();
            points.AddRange(closedLots.SelectMany(lot => lot.Vertices));
            return ComputeConvexHull(RemoveDuplicatePoints(new ListReadOnlyWrapper<ScPoint>(points)));
        }

        return closedLots[0].Vertices.ToList();
    }

    /// <summary>
    /// Orders points by Math.Atan2 from the mean point, ascending from -π to π, which gives a
    /// counterclockwise sequence for a convex set.
    /// </summary>
    private static List<ScPoint> SortByAngleAroundCenter(IReadOnlyList<ScPoint> points)
    {
        var centerX = points.Average(point => point.PreciseX);
        var centerY = points.Average(point => point.PreciseY);
        return points.OrderBy(point => Math.Atan2(point.PreciseY - centerY, point.PreciseX - centerX)).ToList();
    }

    /// <summary>
    /// Monotone-chain hull: sorts by X then Y and builds lower and upper chains, popping while the
    /// turn is not strictly left (Cross &lt;= 0), so collinear points are dropped. The last point
    /// of each chain repeats the first point of the other and is removed before joining, and the
    /// result runs counterclockwise. Three or fewer points are returned as given.
    /// </summary>
    private static List<ScPoint> ComputeConvexHull(IReadOnlyList<ScPoint> points)
    {
        if (points.Count <= 3)
        {
            return points.ToList();
        }

        var sorted = points.OrderBy(point => point.PreciseX).ThenBy(point => point.PreciseY).ToList();
        var lower = new List<ScPoint>();
        foreach (var point in sorted)
        {
            while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], point) <= 0d)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            lower.Add(point);
        }

        var upper = new List<ScPoint>();
        for (var index = sorted.Count - 1; index >= 0; index--)
        {
            var point = sorted[index];
            while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], point) <= 0d)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            upper.Add(point);
        }

        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// Keeps the first of any points within 0.001 of each other, in input order; the cost grows
    /// with the square of the point count.
    /// </summary>
    private static List<ScPoint> RemoveDuplicatePoints(IReadOnlyList<ScPoint> points)
    {
        var distinctPoints = new List<ScPoint>();
        foreach (var point in points)
        {
            if (!distinctPoints.Any(existing => ArePointsClose(existing, point)))
            {
                distinctPoints.Add(point);
            }
        }

        return distinctPoints;
    }

    /// <summary>
    /// Orders the two endpoints with IsLowerLeft so that A→B and B→A give the same key, then snaps
    /// each coordinate to 0.001 and formats it with invariant culture.
    /// </summary>
    private static string BuildSegmentKey(ScPoint start, ScPoint end)
    {
        var first = start;
        var second = end;
        if (IsLowerLeft(second, first))
        {
            first = end;
            second = start;
        }

        return SnapToFingerprint(first.PreciseX).ToString(CultureInfo.InvariantCulture)
            + StringTable.BBj()
            + SnapToFingerprint(first.PreciseY).ToString(CultureInfo.InvariantCulture)
            + StringTable.BBk()
            + SnapToFingerprint(second.PreciseX).ToString(CultureInfo.InvariantCulture)
            + StringTable.BBj()
            + SnapToFingerprint(second.PreciseY).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Math.Round defaults to round-half-to-even: 12.3456 becomes 12346 × 0.001 = 12.346, subject
    /// to floating-point representation.
    /// </summary>
    private static double SnapToFingerprint(double value)
    {
        return Math.Round(value / ConsolidationBoundaryFingerprintPrecision) * ConsolidationBoundaryFingerprintPrecision;
    }

    /// <summary>
    /// X decides unless the two X values are within 0.001, in which case Y decides. Points within
    /// 0.001 on both axes are not lower-left of each other.
    /// </summary>
    private static bool IsLowerLeft(ScPoint point, ScPoint other)
    {
        if (point.PreciseX < other.PreciseX - 0.001)
        {
            return true;
        }

        return Math.Abs(point.PreciseX - other.PreciseX) <= 0.001 && point.PreciseY < other.PreciseY - 0.001;
    }

    private static bool ArePointsClose(ScPoint first, ScPoint second)
    {
        return ComputeDistance(first, second) <= 0.001;
    }

    private static double ComputeDistance(ScPoint first, ScPoint second)
    {
        return Math.Sqrt((first.PreciseX - second.PreciseX) * (first.PreciseX - second.PreciseX)
            + (first.PreciseY - second.PreciseY) * (first.PreciseY - second.PreciseY));
    }

    /// <summary>
    /// A step of 0.001 or less returns (1, 0) instead of dividing by a near-zero length.
    /// </summary>
    private static (double X, double Y) NormalizeDirection(double deltaX, double deltaY)
    {
        var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (!(length <= 0.001))
        {
            return (deltaX / length, deltaY / length);
        }

        return (1d, 0d);
    }

    /// <summary>
    /// Gives the signed angle from the previous direction to the candidate via Atan2(cross, dot),
    /// shifted into [0, 2π). For previous (1,0) and candidate (0,-1), cross is -1 and dot is 0, so
    /// Atan2 gives -π/2, returned as 3π/2.
    /// </summary>
    private static double ComputeTurnAngle((double X, double Y) previousDirection, (double X, double Y) candidateDirection)
    {
        var cross = previousDirection.X * candidateDirection.Y - previousDirection.Y * candidateDirection.X;
        var dot = previousDirection.X * candidateDirection.X + previousDirection.Y * candidateDirection.Y;
        var angle = Math.Atan2(cross, dot);
        if (!(angle < 0d))
        {
            return angle;
        }

        return angle + 2d * Math.PI;
    }

    /// <summary>
    /// Z component of (first − origin) × (second − origin); it is positive when origin→first→second
    /// turns left with y pointing up.
    /// </summary>
    private static double Cross(ScPoint origin, ScPoint first, ScPoint second)
    {
        return (first.PreciseX - origin.PreciseX) * (second.PreciseY - origin.PreciseY)
            - (first.PreciseY - origin.PreciseY) * (second.PreciseX - origin.PreciseX);
    }

    /// <summary>
    /// Shoelace formula over the closed ring, positive for counterclockwise order: the square
    /// (0,0),(1,0),(1,1),(0,1) gives 1.
    /// </summary>
    private static double ComputeSignedArea(IReadOnlyList<ScPoint> points)
    {
        var area = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            area += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
        }

        return area * 0.5;
    }

    /// <summary>
    /// Records the consolidation outcome in the auto-sketch value set (ciQ);
    /// StoreConsolidationBoundaryCleanup writes the same fields under cid for the dialog path.
    /// </summary>
    private static void StoreAutoSketchConsolidationBoundaryResult(CadNodSidecarData sidecar, bool created)
    {
        SidecarStore.StoreValueSet(
            sidecar,
            StringTable.ciQ(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.cK()] = StringTable.bLI(),
                [StringTable.ciq()] = created ? StringTable.cir() : StringTable.ciR(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(),
            },
            true);
    }

    private static void StoreConsolidationBoundaryCleanup(CadNodSidecarData sidecar, bool created)
    {
        SidecarStore.StoreValueSet(
            sidecar,
            StringTable.cid(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.cK()] = StringTable.bLI(),
                [StringTable.ciq()] = created ? StringTable.cir() : StringTable.ciR(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(),
            },
            true);
    }

    /// <summary>
    /// Summary of an auto-sketch run: flags as lowercase text, counts in invariant culture, stamped
    /// with the current UTC time.
    /// </summary>
    private static void StoreAutoSketchSidecarData(
        CadNodSidecarData sidecar,
        int processedCount,
        bool labelCornerNumbers,
        bool labelParcelNumberAndArea,
        bool createConsolidationBoundary,
        bool performCleanup,
        bool addCornerMonuments,
        int adjoiningRecordCount,
        int parcelLabelCount,
        int cornerLabelCount,
        int resultantLotCount,
        int monumentCount)
    {
        SidecarStore.StoreValueSet(
            sidecar,
            StringTable.ciQ(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] = StringTable.axp(),
                [StringTable.ciS()] = StringTable.cis(),
                [StringTable.ciT()] = processedCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.cit()] = labelCornerNumbers.ToString().ToLowerInvariant(),
                [StringTable.ciU()] = labelParcelNumberAndArea.ToString().ToLowerInvariant(),
                [StringTable.cK()] = createConsolidationBoundary.ToString().ToLowerInvariant(),
                [StringTable.ciu()] = performCleanup.ToString().ToLowerInvariant(),
                [StringTable.ciV()] = addCornerMonuments.ToString().ToLowerInvariant(),
                [StringTable.ciN()] = adjoiningRecordCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.civ()] = parcelLabelCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.ciW()] = cornerLabelCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.CAN()] = resultantLotCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bSK()] = monumentCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.bSH()] = StringTable.ciw(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString(),
            },
            true);
    }

    /// <summary>
    /// Reverses vertex order when the signed area is above 1e-9 (counterclockwise) and keeps vertex
    /// 0 first, so [A,B,C,D] becomes [A,D,C,B]. Returns true only when it reversed. Open, short or
    /// already clockwise polylines are left as they are.
    /// </summary>
    private static bool EnsureClockwise(ScPolyline polyline)
    {
        if (!polyline.IsClosed || polyline.Vertices.Count < 3)
        {
            return false;
        }

        if (ComputeSignedArea(polyline) <= 1e-9)
        {
            return false;
        }

        List<ScPoint> reversed = [polyline.Vertices[0]];
        for (var index = polyline.Vertices.Count - 1; index >= 1; index--)
        {
            reversed.Add(polyline.Vertices[index]);
        }

        polyline.SetVertices(reversed);
        polyline.ApplyClosedState(true);
        return true;
    }

    /// <summary>
    /// Same shoelace sum as the list overload, but measured from vertex 0, which keeps the products
    /// small for large survey coordinates; in exact arithmetic the result is identical. Fewer than
    /// 3 vertices give 0.
    /// </summary>
    private static double ComputeSignedArea(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 3)
        {
            return 0d;
        }

        var originX = polyline.Vertices[0].PreciseX;
        var originY = polyline.Vertices[0].PreciseY;
        var area = 0d;
        for (var index = 0; index < polyline.Vertices.Count; index++)
        {
            var current = polyline.Vertices[index];
            var next = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
            area += (current.PreciseX - originX) * (next.PreciseY - originY) - (next.PreciseX - originX) * (current.PreciseY - originY);
        }

        return area * 0.5;
    }

    /// <summary>
    /// Area-weighted polygon centroid, computed relative to vertex 0 and shifted back. For the
    /// square (0,0),(2,0),(2,2),(0,2), doubleArea is 8 and both sums are 24, so the factor 1/24
    /// gives (1,1). Empty input gives the origin; fewer than 3 vertices or zero area give the
    /// vertex average.
    /// </summary>
    private static ScPoint ComputeCentroid(ScPolyline polyline)
    {
        if (polyline.Vertices.Count == 0)
        {
            return new ScPoint(0d, 0d, 0d);
        }

        if (polyline.Vertices.Count < 3)
        {
            return new ScPoint(polyline.Vertices.Average(point => point.PreciseX), polyline.Vertices.Average(point => point.PreciseY), 0d);
        }

        var originX = polyline.Vertices[0].PreciseX;
        var originY = polyline.Vertices[0].PreciseY;
        var doubleArea = 0d;
        var sumX = 0d;
        var sumY = 0d;
        for (var index = 0; index < polyline.Vertices.Count; index++)
        {
            var current = polyline.Vertices[index];
            var next = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
            var currentX = current.PreciseX - originX;
            var currentY = current.PreciseY - originY;
            var nextX = next.PreciseX - originX;
            var nextY = next.PreciseY - originY;
            var cross = currentX * nextY - nextX * currentY;
            doubleArea += cross;
            sumX += (currentX + nextX) * cross;
            sumY += (currentY + nextY) * cross;
        }

        if (Math.Abs(doubleArea) <= 1e-9)
        {
            return new ScPoint(polyline.Vertices.Average(point => point.PreciseX), polyline.Vertices.Average(point => point.PreciseY), 0d);
        }

        var factor = 1d / (3d * doubleArea);
        return new ScPoint(originX + sumX * factor, originY + sumY * factor, 0d);
    }

    /// <summary>
    /// Sets the corner numbering order. For a counterclockwise ring it starts at vertex 0 and runs
    /// backwards, so 4 vertices give 0,3,2,1; otherwise it uses natural order. Either way,
    /// numbering of a non-degenerate ring advances clockwise.
    /// </summary>
    private static IReadOnlyList<int> GetCornerOrder(ScPolyline polyline)
    {
        var count = polyline.Vertices.Count;
        var order = new List<int>(count);
        if (ComputeSignedArea(polyline) > 0d)
        {
            order.Add(0);
            for (var index = count - 1; index >= 1; index--)
            {
                order.Add(index);
            }
        }
        else
        {
            for (var index = 0; index < count; index++)
            {
                order.Add(index);
            }
        }

        return order;
    }

    /// <summary>
    /// Removes bnZ lines that lie along a resultant lot edge for at least 95% of their length, lie
    /// along a jG lot edge for at least half of it, or start on a jG lot's boundary and run into
    /// it. Returns how many were removed.
    /// </summary>
    private static int RemoveTieLinesAlongLots(CadDrawing document)
    {
        var lots = document.Entities.OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var resultantLots = document.Entities.OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && IsResultantLayer(polyline.LayerName))
            .ToList();
        var linesToRemove = new List<ScLine>();
        foreach (var line in document.Entities.OfType<ScLine>()
                     .Where(line => line.LayerName.Equals(StringTable.bnZ(), StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            if (resultantLots.Any(polyline => SegmentRunsAlongBoundary(line.Start, line.End, polyline, 0.001, ConsolidationBoundaryOverlapRatio))
                || lots.Any(polyline => SegmentRunsAlongBoundary(line.Start, line.End, polyline, 0.001, 0.5))
                || lots.Any(polyline => LineEntersPolygon(line, polyline, 0.001)))
            {
                linesToRemove.Add(line);
            }
        }

        foreach (var line in linesToRemove)
        {
            document.RemoveEntity(line);
        }

        return linesToRemove.Count;
    }

    /// <summary>
    /// Matches jF or any layer name that starts with it, since StartsWith covers the Equals case;
    /// blank names never match.
    /// </summary>
    private static bool IsResultantLayer(string layerName)
    {
        return !string.IsNullOrWhiteSpace(layerName)
            && (layerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase)
                || layerName.StartsWith(StringTable.jF(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks for one edge onto which both endpoints project (parameter within [−tol, 1+tol]), with
    /// both within tol of it, and whose overlap length |t1 − t0| × edge length reaches the ratio. A
    /// 10-unit line on a 20-unit edge from t=0.25 to 0.75 overlaps 10 units, which passes 0.95 ×
    /// 10. Segments or edges shorter than tol are ignored.
    /// </summary>
    private static bool SegmentRunsAlongBoundary(ScPoint start, ScPoint end, ScPolyline polyline, double tolerance, double minimumOverlapRatio)
    {
        var length = ScPoint.PreciseDistance(start, end);
        if (length < tolerance)
        {
            return false;
        }

        for (var index = 0; index < polyline.Vertices.Count; index++)
        {
            var edgeStart = polyline.Vertices[index];
            var edgeEnd = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
            var edgeLength = ScPoint.PreciseDistance(edgeStart, edgeEnd);
            if (edgeLength < tolerance)
            {
                continue;
            }

            var startParameter = ProjectOntoSegment(start, edgeStart, edgeEnd);
            var endParameter = ProjectOntoSegment(end, edgeStart, edgeEnd);
            var startOnEdge = startParameter >= -tolerance && startParameter <= 1d + tolerance && IsNearSegment(start, edgeStart, edgeEnd, tolerance);
            var endOnEdge = endParameter >= -tolerance && endParameter <= 1d + tolerance && IsNearSegment(end, edgeStart, edgeEnd, tolerance);
            if (startOnEdge && endOnEdge && Math.Abs(endParameter - startParameter) * edgeLength >= minimumOverlapRatio * length)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The line must start on the polygon's boundary. It is then sampled at 20%, 40%, 60%, 80% and
    /// 100% of its length. A sample inside the polygon, or one of the first four lying on the
    /// boundary (a line running along an edge), counts as entering.
    /// </summary>
    private static bool LineEntersPolygon(ScLine line, ScPolyline polygon, double tolerance)
    {
        if (!IsNearBoundary(line.Start, polygon, tolerance))
        {
            return false;
        }

        if (ScPoint.PreciseDistance(line.Start, line.End) < tolerance)
        {
            return false;
        }

        for (var step = 1; step <= 5; step++)
        {
            var fraction = step / 5d;
            var sample = new ScPoint(
                line.Start.PreciseX + (line.End.PreciseX - line.Start.PreciseX) * fraction,
                line.Start.PreciseY + (line.End.PreciseY - line.Start.PreciseY) * fraction,
                0d);
            if (PolylineMath.IsPointInside(polygon, sample))
            {
                return true;
            }

            if (step < 5 && IsNearBoundary(sample, polygon, tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the point lies within tolerance of any vertex or of any edge, including the
    /// closing edge.
    /// </summary>
    private static bool IsNearBoundary(ScPoint point, ScPolyline polygon, double tolerance)
    {
        foreach (var vertex in polygon.Vertices)
        {
            if (ScPoint.PreciseDistance(point, vertex) <= tolerance)
            {
                return true;
            }
        }

        for (var index = 0; index < polygon.Vertices.Count; index++)
        {
            if (IsNearSegment(point, polygon.Vertices[index], polygon.Vertices[(index + 1) % polygon.Vertices.Count], tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parameter t of the perpendicular foot along start→end: 0 at start, 1 at end, and outside
    /// [0,1] beyond the ends. A degenerate segment returns 0.
    /// </summary>
    private static double ProjectOntoSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd)
    {
        var deltaX = segmentEnd.PreciseX - segmentStart.PreciseX;
        var deltaY = segmentEnd.PreciseY - segmentStart.PreciseY;
        var lengthSquared = deltaX * deltaX + deltaY * deltaY;
        if (lengthSquared < 1e-12)
        {
            return 0d;
        }

        return ((point.PreciseX - segmentStart.PreciseX) * deltaX + (point.PreciseY - segmentStart.PreciseY) * deltaY) / lengthSquared;
    }

    /// <summary>
    /// Clamps t to the segment, so the distance is to the nearest point on the segment rather than
    /// on the infinite line.
    /// </summary>
    private static bool IsNearSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd, double tolerance)
    {
        var parameter = Math.Clamp(ProjectOntoSegment(point, segmentStart, segmentEnd), 0d, 1d);
        var closest = new ScPoint(
            segmentStart.PreciseX + (segmentEnd.PreciseX - segmentStart.PreciseX) * parameter,
            segmentStart.PreciseY + (segmentEnd.PreciseY - segmentStart.PreciseY) * parameter,
            0d);
        return ScPoint.PreciseDistance(point, closest) <= tolerance;
    }

    /// <summary>
    /// Stores the lot index from LotSuffixToNumber, the count of closed jG polylines (at least 1),
    /// the lot number and the claimant as XData. The count is taken at call time, so lots annotated
    /// earlier in a run can hold a different count than later ones.
    /// </summary>
    private static void ApplyLotInfoAnnotation(CadDrawing document, ScPolyline lot, string lotNumber, string claimant)
    {
        var lotIndex = LotInfoBuilder.LotSuffixToNumber(lotNumber);
        var lotCount = document.Entities.OfType<ScPolyline>()
            .Count(polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase));
        lot.SetXData(new CadXData
        {
            ApplicationName = StringTable.bLc(),
            Items =
            [
                CadXDataItem.FromLongInteger(lotIndex),
                CadXDataItem.FromLongInteger(Math.Max(lotCount, 1)),
                CadXDataItem.FromString(lotNumber),
                CadXDataItem.FromString(claimant),
            ],
        });
    }

    /// <summary>
    /// For each edge of each subject lot, finds the adjoining lot's number and, if one is found,
    /// draws a bvy line over the edge and builds a segment record. Edges drawn more than once, as
    /// where two subject lots share a side, are dropped from lines, labels and records. One label
    /// per adjoining lot and the tie lines are then added.
    /// </summary>
    private List<AdjoiningParcelSegmentRecord> ExecuteAdjoiningParcelInfo(
        CadDrawing document,
        CadNodSidecarData sidecar,
        IReadOnlyList<(ScPolyline Lot, string LotNumber, string Survey)> subjectLots,
        AdjoiningParcelInfoDialogSnapshot snapshot)
    {
        if (subjectLots.Count == 0)
        {
            return new List<AdjoiningParcelSegmentRecord>();
        }

        var recordLines = new List<(AdjoiningParcelSegmentRecord Record, ScLine Line)>();
        var adjoiningLines = new List<ScLine>();
        var linesByEdge = new Dictionary<string, List<ScLine>>(StringComparer.OrdinalIgnoreCase);
        var linesByAdjoiningLot = new Dictionary<string, List<ScLine>>(StringComparer.OrdinalIgnoreCase);
        var labeledLotNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var adjoiningLabels = GetAdjoiningLabelTexts(document);

        foreach (var (lot, lotNumber, survey) in subjectLots)
        {
            // Candidates are the other closed jG polylines; comparison is by reference, so the lot
            // itself is excluded.
            var otherLots = document.Entities.OfType<ScPolyline>()
                .Where(candidate => candidate.IsClosed
                    && candidate.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase)
                    && !ReferenceEquals(candidate, lot))
                .ToList();

            for (var vertexIndex = 0; vertexIndex < lot.Vertices.Count; vertexIndex++)
            {
                var start = lot.Vertices[vertexIndex];
                var end = lot.Vertices[(vertexIndex + 1) % lot.Vertices.Count];
                // Label text near the edge midpoint takes precedence; a shared-vertex lot match is
                // tried only when no label is found.
                var adjoiningLotNumber = ResolveAdjoiningPlanNumber(start, end, adjoiningLabels);
                ScPolyline? matchedLot = null;

                var hasExplicitAdjoiningLabel = !string.IsNullOrWhiteSpace(adjoiningLotNumber);

                if (!hasExplicitAdjoiningLabel)
                {
                    matchedLot = otherLots.FirstOrDefault(candidate => ContainsSegment(start, end, candidate));
                    if (matchedLot is not null && LotInfoBuilder.TryReadLotInfo(matchedLot, out var adjoiningInfo))
                    {
                        adjoiningLotNumber = adjoiningInfo.LotNumber;
                    }
                }

                // An edge with no adjoining number from either source gets no line and no record.
                if (string.IsNullOrWhiteSpace(adjoiningLotNumber))
                {
                    continue;
                }

                var adjoiningLabel = BuildAdjoiningPlanLabel(adjoiningLotNumber, survey);
                var adjoiningLine = CreateAdjoiningPlanLine(
                    start,
                    end,
                    StringTable.bvy(),
                    StringTable.ChC(),
                    StringTable.bHv(),
                    adjoiningLabel,
                    lotNumber);
                adjoiningLines.Add(adjoiningLine);
                var edgeKey = ComputeLineKey(start, end);
                AddRecordToDict(linesByEdge, edgeKey, adjoiningLine);
                AddRecordToDict(linesByAdjoiningLot, adjoiningLotNumber, adjoiningLine);
                if (hasExplicitAdjoiningLabel)
                {
                    // Numbers taken from explicit labels are remembered, so
                    // CreateAdjoiningLotLabel shows them as written, without the plan prefix and
                    // survey suffix.
                    labeledLotNumbers.Add(adjoiningLotNumber);
                }

                // Vertex numbers are 1-based and wrap: on a 4-vertex lot, the edge starting at
                // index 3 gives 4 and 1.
                recordLines.Add((new AdjoiningParcelSegmentRecord(
                    lot.Id.ToString(),
                    lot.EnsureHandle(),
                    lotNumber,
                    adjoiningLabel,
                    vertexIndex + 1,
                    ((vertexIndex + 1) % lot.Vertices.Count) + 1,
                    start,
                    end,
                    matchedLot?.Id.ToString() ?? string.Empty,
                    matchedLot?.EnsureHandle() ?? string.Empty,
                    adjoiningLine.Id.ToString(),
                    string.Empty), adjoiningLine));
            }
        }

        // Any edge key hit more than once marks all its lines as shared. Two subject lots with a
        // common side each produce a line there, so interior sides drop out of the output.
        var sharedLines = new HashSet<ScLine>();
        foreach (var line in linesByEdge.Values.Where(lines => lines.Count > 1).SelectMany(lines => lines))
        {
            sharedLines.Add(line);
        }

        var uniqueLines = adjoiningLines.Where(line => !sharedLines.Contains(line)).ToList();
        List<ScEntity> newEntities = [.. uniqueLines];
        if (snapshot.AddAdjoiningParcelInformation)
        {
            // Label placement and the XData tag use the first subject lot and the survey value
            // stored in the sidecar, not the per-lot survey used for the line labels.
            var subjectLot = subjectLots[0].Lot;
            var subjectLotNumber = subjectLots[0].LotNumber;
            var surveyNumber = GetSurveyPlanValue(sidecar, StringTable.vu());
            foreach (var (adjoiningLotNumber, lines) in linesByAdjoiningLot)
            {
                var visibleLines = lines.Where(line => !sharedLines.Contains(line)).ToList();
                if (visibleLines.Count != 0)
                {
                    newEntities.Add(CreateAdjoiningLotLabel(document, sidecar, subjectLot, visibleLines, adjoiningLotNumber, surveyNumber, subjectLotNumber, labeledLotNumbers));
                }
            }
        }

        // Tie lines are built only from visible lines, after shared ones are removed.
        newEntities.AddRange(CreateTieLines(document, sidecar, uniqueLines));
        AddEntitiesToDrawing(document, newEntities);
        // Records whose line was shared are filtered out, so the returned count matches the lines
        // drawn.
        return recordLines
            .Where(item => !sharedLines.Contains(item.Line))
            .Select(item => item.Record)
            .ToList();
    }

    /// <summary>
    /// Makes one label for all visible lines bordering the same adjoining lot. It is placed at the
    /// mean of their midpoints, pushed three text heights along the normal of the longest line away
    /// from the subject lot's centroid, and rotated with that line.
    /// </summary>
    private ScDText CreateAdjoiningLotLabel(
        CadDrawing document,
        CadNodSidecarData sidecar,
        ScPolyline subjectLot,
        IReadOnlyList<ScLine> lines,
        string adjoiningLotNumber,
        string surveyNumber,
        string subjectLotNumber,
        IReadOnlySet<string> labeledLotNumbers)
    {
        var anchor = ComputeAverageMidpoint(lines);
        var longestLine = lines.OrderByDescending(line => ScPoint.PreciseDistance(line.Start, line.End)).First();
        var lineAngle = Math.Atan2(longestLine.End.PreciseY - longestLine.Start.PreciseY, longestLine.End.PreciseX - longestLine.Start.PreciseX);
        var normalX = -Math.Sin(lineAngle);
        var normalY = Math.Cos(lineAngle);
        var centroid = PolylineMath.Centroid(subjectLot);
        var towardCentroidX = centroid.PreciseX - anchor.PreciseX;
        var towardCentroidY = centroid.PreciseY - anchor.PreciseY;
        // A positive dot product means the normal points toward the centroid, so it is flipped to
        // keep the label outside the subject lot.
        if (normalX * towardCentroidX + normalY * towardCentroidY > 0d)
        {
            normalX = -normalX;
            normalY = -normalY;
        }

        var textHeight = GetScaledTextSize(sidecar, StringTable.bnv(), 2f);
        var position = anchor.Translate(normalX * (3d * textHeight), normalY * (3d * textHeight));
        var rotation = lineAngle;
        // Angles beyond ±90° are turned by π so the text is not upside down; a line at 150° gets a
        // rotation of 330°, the same as −30°.
        if (rotation > Math.PI / 2d || rotation < -Math.PI / 2d)
        {
            rotation += Math.PI;
        }

        var labelText = labeledLotNumbers.Contains(adjoiningLotNumber)
            ? adjoiningLotNumber
            : BuildAdjoiningPlanLabel(adjoiningLotNumber, surveyNumber);
        var label = labelFactory.CreateText(document, position, labelText, new LabelCreationOptions(
            StringTable.bbI(),
            textHeight,
            StringTable.bHx(),
            TextAttachmentPoint.MiddleCenter,
            (float)(rotation * 180d / Math.PI),
            StringTable.bbI()));
        label.SetXData(new CadXData
        {
            ApplicationName = StringTable.cim(),
            Items = [CadXDataItem.FromString(subjectLotNumber)],
        });
        return label;
    }

    /// <summary>
    /// Places the number at the area centroid and the area 1.5 text heights below it at 0.8 of the
    /// size, so text 2 gives area text 1.6 placed 3 units lower. The area is the absolute shoelace
    /// value, printed in invariant culture with no rounding. Returns 2, the number of labels added.
    /// </summary>
    private int CreateAdjoiningParcelStyleNumberAreaLabel(CadDrawing document, CadNodSidecarData sidecar, ScPolyline lot, string lotNumber)
    {
        var center = ComputeCentroid(lot);
        var textHeight = GetScaledTextSize(sidecar, StringTable.btB(), 2f);
        var areaTextHeight = textHeight * 0.8f;
        var numberLabel = labelFactory.CreateText(document, center, StringTable.bta() + lotNumber, new LabelCreationOptions(
            StringTable.Wz(),
            textHeight,
            StringTable.bHx(),
            TextAttachmentPoint.MiddleCenter,
            0f,
            StringTable.Wz()));
        var area = Math.Abs(ComputeSignedArea(lot));
        var areaText = StringTable.ciX()
            + area.ToString(CultureInfo.InvariantCulture)
            + StringTable.CHx();
        var areaLabel = labelFactory.CreateText(document, center.Translate(0d, -(1.5 * textHeight)), areaText, new LabelCreationOptions(
            StringTable.hT(),
            areaTextHeight,
            StringTable.bHx(),
            TextAttachmentPoint.MiddleCenter,
            0f,
            StringTable.hT()));
        AddEntitiesToDrawing(document, new ArrayReadOnlyList<ScEntity>(new ScEntity[] { numberLabel, areaLabel }));
        return 2;
    }

    /// <summary>
    /// Labels each corner on a layer named from the bVt prefix plus the lot's layer name, numbering
    /// from 1 in GetCornerOrder order. Each call to ComputeLabelPosition receives the positions
    /// already placed. Open lots, or lots with fewer than 3 vertices, get no labels and return 0.
    /// </summary>
    private int CreateCornerNumberLabels(CadDrawing document, CadNodSidecarData sidecar, ScPolyline lot, string lotNumber)
    {
        if (!lot.IsClosed || lot.Vertices.Count < 3)
        {
            return 0;
        }

        var layerName = StringTable.bVt() + lot.LayerName;
        AddLayer(document, layerName, layerName.Equals(StringTable.Cgj(), StringComparison.OrdinalIgnoreCase) ? StringTable.bhF() : StringTable.bhe(), StringTable.bHv());
        var textHeight = GetScaledTextSize(sidecar, StringTable.bTj(), 2f);
        var cornerOrder = GetCornerOrder(lot);
        var placedPositions = new List<ScPoint>();
        var labels = new List<ScEntity>();
        for (var cornerIndex = 0; cornerIndex < cornerOrder.Count; cornerIndex++)
        {
            var vertexIndex = cornerOrder[cornerIndex];
            var position = PolylineMath.ComputeLabelPosition(lot, vertexIndex, textHeight, placedPositions, false);
            placedPositions.Add(position);
            var label = labelFactory.CreateText(document, position, (cornerIndex + 1).ToString(CultureInfo.InvariantCulture), new LabelCreationOptions(
                layerName,
                textHeight,
                StringTable.bHx(),
                TextAttachmentPoint.MiddleCenter,
                0f,
                StringTable.aIR()));
            // XData links the label to its lot by number, layer name, corner number and handle.
            label.SetXData(new CadXData
            {
                ApplicationName = StringTable.bLc(),
                Items =
                [
                    CadXDataItem.FromString(lotNumber),
                    CadXDataItem.FromString(lot.LayerName),
                    CadXDataItem.FromLongInteger(cornerIndex + 1),
                    CadXDataItem.FromString(lot.EnsureHandle()),
                    CadXDataItem.FromString(StringTable.bvk()),
                ],
            });
            labels.Add(label);
        }

        AddEntitiesToDrawing(document, labels);
        return labels.Count;
    }

    /// <summary>
    /// Materializes the sequence once so a lazy query is not re-run, adds each entity, and returns
    /// that same list.
    /// </summary>
    private static IReadOnlyList<ScEntity> AddEntitiesToDrawing(CadDrawing document, IEnumerable<ScEntity> entities)
    {
        var entityList = entities.ToList();
        foreach (var entity in entityList)
        {
            document.AddEntityInternal(entity);
        }

        return entityList;
    }

    /// <summary>
    /// Changes only lots flagged open whose ends meet within ClosureTolerance; lots already closed,
    /// or with ends apart, are untouched.
    /// </summary>
    private static void NormalizeClosedBoundary(ScPolyline lot)
    {
        if (!lot.IsClosed && GeometryOps.IsPolygonClosed(lot, ClosureTolerance))
        {
            lot.ApplyClosedState(true);
        }
    }

    /// <summary>
    /// The line carries its label text and the subject lot number in XData.
    /// </summary>
    private static ScLine CreateAdjoiningPlanLine(ScPoint start, ScPoint end, string layerName, string color, string lineType, string labelText, string subjectLotNumber)
    {
        var line = new ScLine(start, end, layerName, color, lineType, -1f);
        line.SetXData(new CadXData
        {
            ApplicationName = StringTable.bLc(),
            Items =
            [
                CadXDataItem.FromString(labelText),
                CadXDataItem.FromString(subjectLotNumber),
            ],
        });
        return line;
    }

    private static void AddRecordToDict(Dictionary<string, List<ScLine>> linesByKey, string key, ScLine line)
    {
        if (!linesByKey.TryGetValue(key, out var lines))
        {
            lines = new List<ScLine>();
            linesByKey[key] = lines;
        }

        lines.Add(line);
    }

    /// <summary>
    /// Undirected key for ExecuteAdjoiningParcelInfo. Endpoints are snapped to 0.05 and ordered by
    /// X then Y, so an edge walked in either direction by two lots gives the same key.
    /// </summary>
    private static string ComputeLineKey(ScPoint start, ScPoint end)
    {
        var snappedStart = SnapPoint(start, CoordinateFingerprintPrecision);
        var snappedEnd = SnapPoint(end, CoordinateFingerprintPrecision);
        var startX = snappedStart.PreciseX;
        var startY = snappedStart.PreciseY;
        var endX = snappedEnd.PreciseX;
        var endY = snappedEnd.PreciseY;
        if (startX > endX || (Math.Abs(startX - endX) < 1e-9 && startY > endY))
        {
            return FormatLineKey(endX, endY, startX, startY);
        }

        return FormatLineKey(startX, startY, endX, endY);
    }

    /// <summary>
    /// Same snapping as ComputeLineKey, but X values within 0.05 count as equal before Y decides
    /// the order.
    /// </summary>
    private static string ComputeTieLineKey(ScPoint start, ScPoint end)
    {
        var snappedStart = SnapPoint(start, CoordinateFingerprintPrecision);
        var snappedEnd = SnapPoint(end, CoordinateFingerprintPrecision);
        var startFirst = snappedStart.PreciseX < snappedEnd.PreciseX
            || (Math.Abs(snappedStart.PreciseX - snappedEnd.PreciseX) < CoordinateFingerprintPrecision && snappedStart.PreciseY <= snappedEnd.PreciseY);
        var first = startFirst ? snappedStart : snappedEnd;
        var second = startFirst ? snappedEnd : snappedStart;
        return FormatLineKey(first.PreciseX, first.PreciseY, second.PreciseX, second.PreciseY);
    }

    private static string FormatLineKey(double firstX, double firstY, double secondX, double secondY)
    {
        return firstX.ToString()
            + StringTable.BBj()
            + firstY.ToString()
            + StringTable.Bbd()
            + secondX.ToString()
            + StringTable.BBj()
            + secondY.ToString();
    }

    private static ScPoint SnapPoint(ScPoint point, double precision)
    {
        return new ScPoint(SnapValue(point.PreciseX, precision), SnapValue(point.PreciseY, precision), 0d);
    }

    /// <summary>
    /// Rounds to the nearest multiple with ties away from zero: with precision 0.05, 10.03 becomes
    /// 201 × 0.05 = 10.05 and 10.02 becomes 10.0. A zero or negative precision returns the value
    /// unchanged.
    /// </summary>
    private static double SnapValue(double value, double precision)
    {
        if (!(precision <= 0d))
        {
            return Math.Round(value / precision, MidpointRounding.AwayFromZero) * precision;
        }

        return value;
    }

    /// <summary>
    /// Mean of the lines' midpoints; the only caller passes a non-empty list, since Count is the
    /// divisor.
    /// </summary>
    private static ScPoint ComputeAverageMidpoint(IReadOnlyList<ScLine> lines)
    {
        var sumX = 0d;
        var sumY = 0d;
        foreach (var line in lines)
        {
            var midpoint = ComputeMidpoint(line.Start, line.End);
            sumX += midpoint.PreciseX;
            sumY += midpoint.PreciseY;
        }

        return new ScPoint(sumX / lines.Count, sumY / lines.Count, 0d);
    }

    /// <summary>
    /// For every jG lot edge that touches an end of an adjoining line within 0.05, and is not
    /// itself an adjoining line, draws a short bnZ line from the touching end toward the other end.
    /// The length is plot scale divided by the divisor, e.g. 1000 / 40 = 25 units, and the line
    /// type scale is plot scale / 75, floored at 0.01. Each edge key is drawn once, even when two
    /// lots share the edge.
    /// </summary>
    private static List<ScLine> CreateTieLines(CadDrawing document, CadNodSidecarData sidecar, IReadOnlyList<ScLine> adjoiningLines)
    {
        if (adjoiningLines.Count == 0)
        {
            return new List<ScLine>();
        }

        var plotScale = GetSidecarDouble(sidecar, StringTable.cp(), 1000d);
        var tieDivisor = GetSidecarDouble(sidecar, StringTable.bVT(), 40d);
        var tieLength = plotScale / tieDivisor;
        var lineTypeScale = (float)Math.Max(plotScale / 75d, 0.01);
        var adjoiningKeys = new HashSet<string>();
        foreach (var key in adjoiningLines.Select(line => ComputeTieLineKey(line.Start, line.End)))
        {
            adjoiningKeys.Add(key);
        }

        var processedKeys = new HashSet<string>();
        var tieLines = new List<ScLine>();
        foreach (var lot in document.Entities.OfType<ScPolyline>()
                     .Where(polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase)))
        {
            for (var index = 0; index < lot.Vertices.Count; index++)
            {
                var start = lot.Vertices[index];
                var end = lot.Vertices[(index + 1) % lot.Vertices.Count];
                var key = ComputeTieLineKey(start, end);
                if (processedKeys.Contains(key) || adjoiningKeys.Contains(key))
                {
                    continue;
                }

                var startTouches = TouchesAnyLine(start, adjoiningLines);
                var endTouches = TouchesAnyLine(end, adjoiningLines);
                if (!startTouches && !endTouches)
                {
                    continue;
                }

                // When only the end touches, the tie starts there and points back toward the
                // start; in every other touching case it starts at the start.
                var origin = !startTouches && endTouches ? end : start;
                var toward = !startTouches && endTouches ? start : end;
                var deltaX = toward.PreciseX - origin.PreciseX;
                var deltaY = toward.PreciseY - origin.PreciseY;
                var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                if (length <= 1e-9)
                {
                    continue;
                }

                var tieEnd = new ScPoint(origin.PreciseX + deltaX / length * tieLength, origin.PreciseY + deltaY / length * tieLength, 0d);
                var tieLine = new ScLine(origin, tieEnd, StringTable.bnZ(), StringTable.bHV(), StringTable.bhJ(), -1f);
                tieLine.SetLineTypeScale(lineTypeScale);
                tieLines.Add(tieLine);
                processedKeys.Add(key);
            }
        }

        return tieLines;
    }

    private static bool TouchesAnyLine(ScPoint point, IReadOnlyList<ScLine> lines)
    {
        return lines.Any(line => ScPoint.PreciseDistance(point, line.Start) < CoordinateFingerprintPrecision
            || ScPoint.PreciseDistance(point, line.End) < CoordinateFingerprintPrecision);
    }

    /// <summary>
    /// Scans every text whose insertion point lies inside the lot. For each of the Wz, jC and vu
    /// layers, the first non-blank cleaned text in entity order wins. The first text not taken that
    /// way feeds a fallback lot number, used only when no Wz text was found.
    /// </summary>
    private LotTextInfo ResolveLotInfo(CadDrawing document, ScPolyline lot)
    {
        var lotNumber = string.Empty;
        var claimant = string.Empty;
        var surveyNumber = string.Empty;
        var fallbackLotNumber = string.Empty;
        foreach (var text in document.Entities.OfType<ScText>())
        {
            if (!PolylineMath.IsPointInside(lot, text.InsertionPoint))
            {
                continue;
            }

            var value = CleanText(text.TextString);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (text.LayerName.Equals(StringTable.Wz(), StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(lotNumber))
            {
                lotNumber = StripLotPrefix(value);
            }
            else if (text.LayerName.Equals(StringTable.jC(), StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(claimant))
            {
                claimant = value;
            }
            else if (text.LayerName.Equals(StringTable.vu(), StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(surveyNumber))
            {
                surveyNumber = value;
            }
            else if (string.IsNullOrWhiteSpace(fallbackLotNumber))
            {
                fallbackLotNumber = StripLotPrefix(value);
            }
        }

        return new LotTextInfo(FirstNonEmpty(lotNumber, fallbackLotNumber), claimant, surveyNumber);
    }

    /// <summary>
    /// Collects cleaned, non-blank texts on the CachedText12537 layer with their insertion points,
    /// once per run, for ResolveAdjoiningPlanNumber.
    /// </summary>
    private static List<AdjoiningLabelText> GetAdjoiningLabelTexts(CadDrawing document)
    {
        return document.Entities.OfType<ScText>()
            .Where(text => text.LayerName.Equals(StringTable.CachedText12537(), StringComparison.OrdinalIgnoreCase))
            .Select(text => new AdjoiningLabelText(text.InsertionPoint, CleanText(text.TextString)))
            .Where(label => !string.IsNullOrWhiteSpace(label.Text))
            .ToList();
    }

    /// <summary>
    /// Returns the first label within 0.1 of the edge midpoint on both axes, in list order. Failing
    /// that, it returns the nearest label within 5 units, and otherwise an empty string.
    /// </summary>
    private static string ResolveAdjoiningPlanNumber(ScPoint start, ScPoint end, IReadOnlyList<AdjoiningLabelText> labels)
    {
        if (labels.Count == 0)
        {
            return string.Empty;
        }

        var midpoint = ComputeMidpoint(start, end);
        foreach (var label in labels)
        {
            if (Math.Abs(midpoint.PreciseX - label.Position.PreciseX) <= EndpointPreservationTolerance
                && Math.Abs(midpoint.PreciseY - label.Position.PreciseY) <= EndpointPreservationTolerance)
            {
                return label.Text;
            }
        }

        return labels
            .Select(label => (Label: label, Distance: ScPoint.PreciseDistance(midpoint, label.Position)))
            .Where(item => item.Distance <= NearbyLabelSearchRadius)
            .OrderBy(item => item.Distance)
            .Select(item => item.Label)
            .FirstOrDefault()?.Text ?? string.Empty;
    }

    /// <summary>
    /// Both endpoints must lie within 0.05 of some vertex of the candidate.
    /// </summary>
    private static bool ContainsSegment(ScPoint start, ScPoint end, ScPolyline candidate)
    {
        var startMatches = false;
        var endMatches = false;
        foreach (var vertex in candidate.Vertices)
        {
            startMatches |= ScPoint.PreciseDistance(start, vertex) < CoordinateFingerprintPrecision;
            endMatches |= ScPoint.PreciseDistance(end, vertex) < CoordinateFingerprintPrecision;
        }

        return startMatches && endMatches;
    }

    /// <summary>
    /// Adds the bSQ prefix unless it is already there. It then appends the iR separator and the
    /// trimmed survey, unless the survey text already appears in the label. A blank plan number
    /// gives an empty label.
    /// </summary>
    private static string BuildAdjoiningPlanLabel(string planNumber, string surveyNumber)
    {
        var resolvedPlanNumber = (planNumber ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(resolvedPlanNumber))
        {
            return string.Empty;
        }

        var normalizedPlanNumber = resolvedPlanNumber.StartsWith(StringTable.bSQ(), StringComparison.OrdinalIgnoreCase)
            ? resolvedPlanNumber
            : StringTable.bSQ() + resolvedPlanNumber;

        if (!string.IsNullOrWhiteSpace(surveyNumber)
            && normalizedPlanNumber.IndexOf(surveyNumber, StringComparison.OrdinalIgnoreCase) < 0)
        {
            normalizedPlanNumber += StringTable.iR() + surveyNumber.Trim();
        }

        return normalizedPlanNumber;
    }

    /// <summary>
    /// Returns a detached copy of the stored collection. A live JsonArray is deep-cloned and a
    /// JsonElement array is re-parsed item by item. Any other value is serialized and kept only if
    /// it becomes an array; a missing or unusable value gives an empty array.
    /// </summary>
    private static JsonArray GetAdjoiningParcelCollection(CadNodSidecarData sidecar)
    {
        if (!sidecar.SeltaNoData.TryGetValue(StringTable.ciO(), out var storedValue))
        {
            return new JsonArray();
        }

        if (storedValue is JsonArray jsonArray)
        {
            return new JsonArray(jsonArray.Select(node => node?.DeepClone()).ToArray());
        }

        if (storedValue is JsonElement element && element.ValueKind == JsonValueKind.Array)
        {
            var cloned = new JsonArray();
            foreach (var item in element.EnumerateArray())
            {
                cloned.Add(JsonNode.Parse(item.GetRawText()));
            }

            return cloned;
        }

        return JsonSerializer.SerializeToNode(storedValue) as JsonArray ?? new JsonArray();
    }

    /// <summary>
    /// A record matches the lot when its cix field equals the lot's Id text or its bVw field equals
    /// the lot's handle, ignoring case. A null lot or a non-object node never matches.
    /// </summary>
    private static bool IsSubjectLotRecord(JsonNode? node, ScPolyline? selectedLot)
    {
        if (selectedLot is null || node is not JsonObject json)
        {
            return false;
        }

        var handleValue = json[StringTable.cix()]?.GetValue<string>() ?? string.Empty;
        var selectionMethodValue = json[StringTable.bVw()]?.GetValue<string>() ?? string.Empty;
        return handleValue.Equals(selectedLot.Id.ToString(), StringComparison.OrdinalIgnoreCase)
            || selectionMethodValue.Equals(selectedLot.EnsureHandle(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values live in the sidecar's boq dictionary, which is created with case-insensitive keys on
    /// first write.
    /// </summary>
    private static void StoreSurveyPlanValue(CadNodSidecarData sidecar, string key, string value)
    {
        if (!sidecar.Dictionaries.TryGetValue(StringTable.boq(), out var values))
        {
            values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            sidecar.Dictionaries[StringTable.boq()] = values;
        }

        values[key] = value;
    }

    /// <summary>
    /// Reads from the boq dictionary first, then from KeyValueData under the same key; a key
    /// missing from both gives an empty string.
    /// </summary>
    private static string GetSurveyPlanValue(CadNodSidecarData sidecar, string key)
    {
        if (sidecar.Dictionaries.TryGetValue(StringTable.boq(), out var values) && values.TryGetValue(key, out var storedValue))
        {
            return Convert.ToString(storedValue, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        if (!sidecar.KeyValueData.TryGetValue(key, out var keyValue))
        {
            return string.Empty;
        }

        return Convert.ToString(keyValue, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Parses the stored value as a float in invariant culture; a missing, blank or unparsable
    /// value gives the default.
    /// </summary>
    private static double GetSidecarDouble(CadNodSidecarData sidecar, string key, double defaultValue)
    {
        if (!double.TryParse(GetSurveyPlanValue(sidecar, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return defaultValue;
        }

        return value;
    }

    /// <summary>
    /// Stored size times plot scale / 1000, floored at 0.01, so size 2.5 at scale 200 gives 0.5.
    /// </summary>
    private static float GetScaledTextSize(CadNodSidecarData sidecar, string key, float defaultValue)
    {
        var plotScale = GetSidecarDouble(sidecar, StringTable.cp(), 1000d);
        return (float)Math.Max(GetSidecarDouble(sidecar, key, defaultValue) * plotScale / 1000d, 0.01);
    }

    private static ScPoint ComputeMidpoint(ScPoint start, ScPoint end)
    {
        return new ScPoint((start.PreciseX + end.PreciseX) / 2d, (start.PreciseY + end.PreciseY) / 2d, 0d);
    }

    /// <summary>
    /// Replaces three StringTable tokens with bDQ (the first case-insensitively, the others
    /// exactly) and trims; null becomes empty.
    /// </summary>
    private static string CleanText(string text)
    {
        return (text ?? string.Empty)
            .Replace(StringTable.bMP(), StringTable.bDQ(), StringComparison.OrdinalIgnoreCase)
            .Replace(StringTable.bMp(), StringTable.bDQ(), StringComparison.Ordinal)
            .Replace(StringTable.bjk(), StringTable.bDQ(), StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Trims the text, and if it starts with the bta prefix, drops the first four characters and
    /// trims again.
    /// </summary>
    private static string StripLotPrefix(string value)
    {
        var trimmed = value.Trim();
        if (!trimmed.StartsWith(StringTable.bta(), StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        return trimmed.Substring(4).Trim();
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed; if all are blank it
    /// returns an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Endpoints plus the segment's source, which AddSegment uses to decide which segment is kept
    /// for a key.
    /// </summary>
    private readonly record struct BoundarySegment(ScPoint Start, ScPoint End, SegmentSource Source);

    /// <summary>
    /// Per-key counters for CollectOuterSegments: the segment to emit, whether a bvy line was seen,
    /// and how many lot edges mapped to the key.
    /// </summary>
    private sealed class SegmentTally
    {
        public SegmentTally(BoundarySegment segment)
        {
            Segment = segment;
        }

        public BoundarySegment Segment { get; set; }

        public bool HasTempLine { get; set; }

        public int SubjectCount { get; set; }
    }

    private sealed record LotTextInfo(string LotNumber, string Claimant, string SurveyNumber);

    private sealed record AdjoiningLabelText(ScPoint Position, string Text);

    private enum SegmentSource
    {
        TempLine = 0,
        SubjectLot = 1,
    }
}
