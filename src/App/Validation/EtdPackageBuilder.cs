/*
 * Turns a CAD drawing and its stored plan data into one plan CSV file per parcel. GenerateEtd
 * merges the stored metadata, resolves the plan number and date, adjusts parcel precision,
 * extracts parcels and runs the conformance corrector. It then picks one of three writers from the
 * procedure type and processing mode. Each writer builds a metadata record and a list of boundary
 * rows for every lot: a leg from the plan origin, then one row per segment with bearing, distance,
 * start coordinate, quadrant and neighbouring lot. Lot and block numbers come from the drawing
 * entities' string XData, either as JSON objects or as prefixed text. After a successful run, a
 * summary of the export is stored back into the plan data.
 */
using System.Globalization;
using System.Text.Json;
using App.LotAdjustment;
using Boundary;
using CadImport;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace App.Validation;

/// <summary>
/// Holds no state between calls apart from the four collaborators, so one instance can run several
/// exports in turn.
/// </summary>
public sealed class EtdPackageBuilder
{
    /// <summary>
    /// Numbers, dates and counts are formatted with the invariant culture, so the CSV text is the
    /// same whatever locale the machine uses.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    /// <summary>
    /// Taken from the current culture and used only by NormalizeLotNo, so the title casing of lot
    /// labels follows the machine's culture.
    /// </summary>
    private static readonly TextInfo TextInfo = CultureInfo.CurrentCulture.TextInfo;

    private readonly global::App.LotAdjustment.ParcelExtractor _parcelExtractor;
    private readonly PolylineOrdering _polylineOrdering;
    private readonly EtdConformanceCorrector _conformanceCorrector;
    private readonly PlanCsvWriter _planCsvWriter;

    /// <summary>
    /// Every collaborator is optional; a null argument gets a default instance, and the conformance
    /// corrector's default is built with a null argument.
    /// </summary>
    public EtdPackageBuilder(
        global::App.LotAdjustment.ParcelExtractor? parcelExtractor = null,
        PolylineOrdering? polylineOrdering = null,
        EtdConformanceCorrector? conformanceCorrector = null,
        PlanCsvWriter? planCsvWriter = null)
    {
        _parcelExtractor = parcelExtractor ?? new global::App.LotAdjustment.ParcelExtractor();
        _polylineOrdering = polylineOrdering ?? new PolylineOrdering();
        _conformanceCorrector = conformanceCorrector ?? new EtdConformanceCorrector(null);
        _planCsvWriter = planCsvWriter ?? new PlanCsvWriter();
    }

    /// <summary>
    /// Returns a message-only result when no plan number can be found, and in that case nothing is
    /// adjusted, written or stored. Otherwise the steps run in a fixed order: merge the metadata,
    /// adjust precision, extract parcels, correct, write files, and store the summary only if at
    /// least one file was written.
    /// </summary>
    public EtdGenerationResult GenerateEtd(
        CadDrawing drawing,
        CadNodSidecarData loadedPlanData,
        GenerateEtdRequest request,
        string? activeDocumentPath,
        string? activeDocumentTitle)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(loadedPlanData);
        ArgumentNullException.ThrowIfNull(request);

        // This dictionary is changed below and then shared with the corrector and the writers, so
        // they all see the resolved plan number, date and procedure.
        Dictionary<string, string> planMetadata = BuildSidecarMetadata(loadedPlanData);
        // The number typed in the request wins over the stored one, and the winner is trimmed; for
        // example, a blank request and a stored "SP-12" give "SP-12".
        string planNo = ResolvePlanNo(
            request.ApprovedSurveyPlanNo,
            GetValue(planMetadata, StringTable.PlanNoKey()));

        // A number made only of whitespace counts as missing, so the early return happens before
        // the drawing or the stored data is touched.
        if (string.IsNullOrWhiteSpace(planNo))
        {
            return EtdGenerationResult.FromMessage("Please enter the Survey Plan No before generating.");
        }

        // The date uses the invariant culture, so the separators are always slashes; the same
        // string is also stored in the sidecar data.
        string planDate = request.ApprovedSurveyPlanDate.LocalDateTime.ToString("yyyy/MM/dd", Culture);
        // Overwriting the merged keys means later lookups by the writers and the corrector see the
        // resolved values rather than stale stored ones.
        planMetadata[StringTable.PlanNoKey()] = planNo;
        planMetadata[StringTable.PlanDateKey()] = planDate;
        planMetadata[StringTable.ProcedureTypeKey()] = request.ProcedureType == GenerateEtdProcedureType.Euclid
            ? StringTable.EuclidProcedureName()
            : StringTable.TorrensProcedureName();

        // The corrector gets the document's directory itself, while the CSV files go into a fixed
        // subfolder under it.
        string preferredOutputDirectory = ResolveOutputDirectory(activeDocumentPath);
        string outputDirectory = Path.Combine(preferredOutputDirectory, StringTable.EtdFolderName());
        string baseName = ResolveBaseName(activeDocumentPath, activeDocumentTitle);

        // Runs before extraction, so the parcels extracted next come from the drawing as adjusted
        // here.
        ParcelPrecision.AdjustParcelPrecision(drawing, loadedPlanData, true, false);

        EtdParcelExtractionResult parcelResult = _parcelExtractor.ExtractParcels(drawing);
        bool useEuclidRules = request.ProcedureType == GenerateEtdProcedureType.Euclid;
        // The result's Context is the resolver that every writer uses to override distances and
        // bearings, and its messages seed the list that the writers append skip notes to.
        EtdConformanceCorrectionResult correctionsResult = _conformanceCorrector.Correct(
            drawing,
            loadedPlanData,
            planMetadata,
            preferredOutputDirectory,
            baseName,
            request.UseConformanceCorrections,
            useEuclidRules);
        // Copied into a mutable list so the writers can add their own skip messages after the
        // corrector's.
        var messages = correctionsResult.Messages.ToList();
        var outputPaths = new List<string>();

        // Euclid with Proposed uses drawings ordered by draw order in Detailed mode. Euclid with
        // any other mode uses resultant lots grouped by block in Legacy mode. Torrens, whatever
        // the mode, uses the resultant lots in their given order in Standard mode.
        if (request.ProcedureType == GenerateEtdProcedureType.Euclid && request.ProcessingMode == GenerateEtdProcessingMode.Proposed)
        {
            // The ordering works from the whole extraction result, not just the resultant lots, so
            // drawings on other layers can produce files too.
            IReadOnlyList<ScPolyline> orderedDrawings = _polylineOrdering.OrderByDrawOrder(parcelResult);
            WriteNonResultantFiles(
                orderedDrawings,
                parcelResult,
                planMetadata,
                planNo,
                planDate,
                outputDirectory,
                correctionsResult.Context,
                outputPaths,
                messages);
        }
        else if (request.ProcedureType == GenerateEtdProcedureType.Euclid)
        {
            WriteEditedFiles(
                parcelResult.ResultantLots,
                parcelResult,
                planMetadata,
                planNo,
                planDate,
                outputDirectory,
                correctionsResult.Context,
                outputPaths,
                messages);
        }
        else
        {
            WriteParcelFilesFromSpatialOrderList(
                parcelResult.ResultantLots,
                parcelResult,
                planMetadata,
                planNo,
                planDate,
                outputDirectory,
                correctionsResult.Context,
                outputPaths,
                messages);
        }

        // Zero paths means either no candidate drawings or every candidate skipped for a blank lot
        // number; either way the extraction counts and the collected messages are still returned.
        if (outputPaths.Count == 0)
        {
            // A proposed Euclid run gets the no-resultant-lots text; every other case gets the
            // text from the string table's lot layer entry.
            string likelyReason = request.ProcessingMode == GenerateEtdProcessingMode.Proposed & useEuclidRules
                ? "No resultant lots were found."
                : StringTable.LotLayer();
            return new EtdGenerationResult(
                false,
                "This drawing doesn't appear to be a survey plan. " + likelyReason + StringTable.NoParcelsMessageSuffix(),
                outputDirectory,
                outputPaths,
                parcelResult.ResultantLots.Count,
                parcelResult.RoadLots.Count,
                parcelResult.Alleys.Count,
                parcelResult.TempLines.Count,
                messages);
        }

        // Reached only when at least one file was written, so a run that produces nothing never
        // stores a survey-plan summary.
        SidecarStore.StoreValueSet(
            loadedPlanData,
            StringTable.SurveyPlanDictionaryName(),
            BuildPersistentSurveyPlanMetadata(request, planNo, planDate, outputDirectory, outputPaths.Count),
            true);

        bool success = true;
        string message = $"Exported {outputPaths.Count} plan CSV file(s).";
        return new EtdGenerationResult(
            success,
            message,
            outputDirectory,
            outputPaths,
            parcelResult.ResultantLots.Count,
            parcelResult.RoadLots.Count,
            parcelResult.Alleys.Count,
            parcelResult.TempLines.Count,
            messages);
    }

    /// <summary>
    /// Writes one file per drawing, named from the plan number and lot number. The total and
    /// position passed to the metadata count every drawing, including skipped ones, so numbering
    /// can have gaps. Two drawings with the same lot number produce the same path, and that path is
    /// added to outputPaths twice.
    /// </summary>
    private void WriteParcelFilesFromSpatialOrderList(
        IReadOnlyList<ScPolyline> drawings,
        EtdParcelExtractionResult parcelResult,
        IReadOnlyDictionary<string, string> planMetadata,
        string planNo,
        string planDate,
        string outputDirectory,
        LdcCorrectionResolver correctionResolver,
        List<string> outputPaths,
        List<string> messages)
    {
        // Taken before any skipping; for example, with three drawings the second is numbered 2
        // with 1 left, even if the first was skipped.
        int exportedCount = drawings.Count;
        for (int index = 0; index < drawings.Count; index++)
        {
            ScPolyline drawing = drawings[index];
            string lotNo = GetLotNo(drawing);
            // Blank means whitespace or the unknown marker, which GetLotNo returns for an entity
            // with no XData strings at all.
            if (IsBlankBlock(lotNo))
            {
                messages.Add("Skipping resultant drawing " + drawing.Handle + " because lot_no is blank.");
                continue;
            }

            string fileName = Path.Combine(
                outputDirectory,
                SanitizeFileName(planNo) + StringTable.FileNameSeparator() + SanitizeFileName(lotNo) + StringTable.ParcelCsvSuffix());
            PlanCsvMetadata metadata = CreatePlanCsvMetadata(
                planMetadata,
                planNo,
                lotNo,
                string.Empty,
                BuildAreaString(drawing, false),
                planDate,
                exportedCount,
                index + 1,
                exportedCount - (index + 1));
            // Standard mode puts the current plan number on every row and checks road neighbours
            // before lot neighbours.
            IReadOnlyList<PlanAdjacentInfo> adjacentInfo = BuildPlanAdjacentInfo(
                drawing,
                parcelResult.AdjoiningEntities,
                planMetadata,
                planNo,
                string.Empty,
                ExportMode.Standard,
                correctionResolver);

            _planCsvWriter.WriteParcelCsv(fileName, metadata, adjacentInfo);
            outputPaths.Add(fileName);
        }
    }

    /// <summary>
    /// Sorts by the leading number of the block, then of the lot, with non-numeric values last,
    /// then by lot text and spatial draw order. It then groups by block, writing one file per lot
    /// with counts restarting in each block. For example, blocks "2", "10" and "A" come out in that
    /// order instead of text order.
    /// </summary>
    private void WriteEditedFiles(
        IReadOnlyList<ScPolyline> resultantLots,
        EtdParcelExtractionResult parcelResult,
        IReadOnlyDictionary<string, string> planMetadata,
        string planNo,
        string planDate,
        string outputDirectory,
        LdcCorrectionResolver correctionResolver,
        List<string> outputPaths,
        List<string> messages)
    {
        // ToList fixes the sort before grouping; GroupBy keeps keys in first-seen order and items
        // in sorted order, and it merges blocks that differ only in case under the first spelling
        // seen.
        foreach (IGrouping<string, ScPolyline> blockGroup in resultantLots
            .OrderBy(GetNumericBlockNo)
            .ThenBy(GetNumericLotNo)
            .ThenBy(drawing => GetLotNo(drawing), StringComparer.OrdinalIgnoreCase)
            .ThenBy(drawing => drawing.SpatialDrawOrder)
            .ToList()
            .GroupBy(drawing => GetBlockNo(drawing), StringComparer.OrdinalIgnoreCase))
        {
            // Counts are per block; for example, the third lot of a four-lot block gets position 3
            // with 1 left.
            List<ScPolyline> blockDrawings = blockGroup.ToList();
            for (int index = 0; index < blockDrawings.Count; index++)
            {
                ScPolyline drawing = blockDrawings[index];
                string lotNo = GetLotNo(drawing);
                if (IsBlankBlock(lotNo))
                {
                    messages.Add("Skipping resultant drawing " + drawing.Handle + " because lot_no is blank.");
                    continue;
                }

                // The key is empty when GetBlockNo finds no block; SanitizeFileName then puts its
                // default name into the block part of the file name.
                string blockNo = blockGroup.Key;
                string fileName = Path.Combine(
                    outputDirectory,
                    $"{SanitizeFileName(planNo)}{StringTable.LotFileBlockSeparator()}{SanitizeFileName(blockNo)}{StringTable.LotFileLotSeparator()}{SanitizeFileName(lotNo)}{StringTable.ParcelCsvSuffix()}");
                PlanCsvMetadata metadata = CreatePlanCsvMetadata(
                    planMetadata,
                    planNo,
                    lotNo,
                    blockNo,
                    BuildAreaString(drawing, true),
                    planDate,
                    blockDrawings.Count,
                    index + 1,
                    blockDrawings.Count - (index + 1));
                // Legacy mode takes the row's plan number from the neighbour and builds neighbour
                // labels by splitting on commas.
                IReadOnlyList<PlanAdjacentInfo> adjacentInfo = BuildPlanAdjacentInfo(
                    drawing,
                    parcelResult.AdjoiningEntities,
                    planMetadata,
                    planNo,
                    blockNo,
                    ExportMode.Legacy,
                    correctionResolver);

                _planCsvWriter.WriteParcelCsv(fileName, metadata, adjacentInfo);
                outputPaths.Add(fileName);
            }
        }
    }

    /// <summary>
    /// Writes a file for each drawing in the ordered list, whatever its layer. The lot label is
    /// normalised together with the drawing's layer name, and all three counts are zero. The skip
    /// message starts with the layer name, because drawings here are not only resultant lots.
    /// </summary>
    private void WriteNonResultantFiles(
        IReadOnlyList<ScPolyline> resultantLots,
        EtdParcelExtractionResult parcelResult,
        IReadOnlyDictionary<string, string> planMetadata,
        string planNo,
        string planDate,
        string outputDirectory,
        LdcCorrectionResolver correctionResolver,
        List<string> outputPaths,
        List<string> messages)
    {
        foreach (ScPolyline drawing in resultantLots)
        {
            string lotNo = GetLotNo(drawing);
            if (IsBlankBlock(lotNo))
            {
                messages.Add(drawing.LayerName + StringTable.SkippedDrawingHandleSeparator() + drawing.Handle + " because lot_no is blank.");
                continue;
            }

            // The normalised label, not the raw lot number, is used both for the file name and for
            // the metadata lot field.
            string planLot = _polylineOrdering.NormalizeInput(drawing.LayerName, lotNo);
            // Spaces become underscores only in the lot part; the plan number part is only
            // stripped of invalid characters.
            string fileName = Path.Combine(
                outputDirectory,
                SanitizeFileName(planNo)
                + StringTable.FileNameSeparator() + SanitizeFileName(planLot).Replace(' ', '_')
                + StringTable.ParcelCsvSuffix());

            PlanCsvMetadata metadata = CreatePlanCsvMetadata(
                planMetadata,
                planNo,
                planLot,
                string.Empty,
                BuildAreaString(drawing, true),
                planDate,
                0,
                0,
                0);
            IReadOnlyList<PlanAdjacentInfo> adjacentInfo = BuildPlanAdjacentInfo(
                drawing,
                parcelResult.AdjoiningEntities,
                planMetadata,
                planNo,
                string.Empty,
                ExportMode.Detailed,
                correctionResolver);

            _planCsvWriter.WriteParcelCsv(fileName, metadata, adjacentInfo);
            outputPaths.Add(fileName);
        }
    }

    /// <summary>
    /// Several fields fall back to a legacy key when the primary key is missing or blank; for
    /// example, a blank zone with a legacy zone of "51" gives "51". The block and counts come from
    /// the caller, and everything else comes from the merged metadata.
    /// </summary>
    private static PlanCsvMetadata CreatePlanCsvMetadata(
        IReadOnlyDictionary<string, string> planMetadata,
        string planNo,
        string lotNo,
        string blockNo,
        string area,
        string planDate,
        int totalBoundaries,
        int drawOrderNo,
        int boundariesLeftToExport)
    {
        return new PlanCsvMetadata(
            planNo,
            lotNo,
            blockNo,
            area,
            GetValue(planMetadata, StringTable.SurveyorKey()),
            GetValue(planMetadata, StringTable.AccreditationKey(), GetValue(planMetadata, StringTable.LicenceNoKey())),
            planDate,
            BuildOrigin(planMetadata),
            GetValue(planMetadata, StringTable.ZoneKey(), GetValue(planMetadata, StringTable.LegacyZoneKey())),
            GetValue(planMetadata, StringTable.OriginEastingKey(), GetValue(planMetadata, StringTable.LegacyOriginEastingKey())),
            GetValue(planMetadata, StringTable.OriginNorthingKey(), GetValue(planMetadata, StringTable.LegacyOriginNorthingKey())),
            GetValue(planMetadata, StringTable.RevisionNoKey()),
            GetValue(planMetadata, StringTable.LocalGovernmentKey()),
            GetValue(planMetadata, StringTable.TotalBoundariesKey()),
            totalBoundaries,
            drawOrderNo,
            boundariesLeftToExport);
    }

    /// <summary>
    /// Builds the boundary rows for one lot, and the lot needs at least one vertex. The first row
    /// is the leg from the plan origin to the first vertex, numbered 1 to 2, with the origin
    /// coordinates and no quadrant or neighbour. After that comes one row per segment. Distance
    /// decimals default to 2 and are clamped to 0..8; coordinate decimals default to the distance
    /// value; each origin axis defaults to 20000 when neither its key nor its legacy key parses.
    /// </summary>
    private static IReadOnlyList<PlanAdjacentInfo> BuildPlanAdjacentInfo(
        ScPolyline drawing,
        IReadOnlyList<ScEntity> adjoiningEntities,
        IReadOnlyDictionary<string, string> planMetadata,
        string currentPlanNo,
        string blockNo,
        ExportMode exportMode,
        LdcCorrectionResolver correctionResolver)
    {
        var results = new List<PlanAdjacentInfo>();
        int distanceRounding = GetPlanRounding(planMetadata, StringTable.DistanceRoundingKey(), 2);
        int coordinateRounding = GetPlanRounding(planMetadata, StringTable.CoordinateRoundingKey(), distanceRounding);
        double originY = GetDoubleMetadata(planMetadata, StringTable.OriginNorthingKey(), StringTable.LegacyOriginNorthingKey(), 20000d);
        double originX = GetDoubleMetadata(planMetadata, StringTable.OriginEastingKey(), StringTable.LegacyOriginEastingKey(), 20000d);

        string drawingLotNo = GetLotNo(drawing);
        // The vertex average, not the area centroid; it is used only to place each segment's
        // midpoint in a quadrant.
        ScPoint currentCenter = GetCentroid(drawing);
        ScPoint firstVertex = drawing.Vertices[0];
        ScPoint origin = new ScPoint(originX, originY, 0d);
        double startDistance = ScPoint.PreciseDistance(origin, firstVertex);
        double startBearing = CalculateBearing(origin, firstVertex);
        // The start leg is corrected by lot number and first vertex; the distance is replaced only
        // when flagged, and a corrected azimuth is rotated to the origin-to-vertex direction.
        if (correctionResolver.TryGetCorrectionByLotAndPoint(drawingLotNo, firstVertex, out LdcCorrectedSegmentData correctedGeometry))
        {
            if (correctedGeometry.HasDistanceCorrection)
            {
                startDistance = correctedGeometry.Distance;
            }
            if (correctedGeometry.HasBearingCorrection && correctedGeometry.Bearing is not null)
            {
                startBearing = GeoMath.RotateBearing(correctedGeometry.Bearing.Azimuth, origin, firstVertex);
            }
        }
        DmsBearing startBearingParts = ToCarrBearingParts(startBearing);
        // Coordinates are written northing before easting, on this row and on every segment row.
        results.Add(new PlanAdjacentInfo(
            "1",
            "2",
            startBearingParts.NorthSouth,
            startBearingParts.Degrees,
            startBearingParts.Minutes,
            startBearingParts.EastWest,
            ToPreciseString(startDistance, distanceRounding),
            ToCoordinateString(originY, coordinateRounding),
            ToCoordinateString(originX, coordinateRounding),
            string.Empty,
            string.Empty,
            blockNo,
            exportMode == ExportMode.Standard ? currentPlanNo : string.Empty));

        // A segment that TryGetSegment cannot supply is left out, but later rows still number
        // themselves from the segment index, so the numbering keeps a gap.
        for (int segmentIndex = 0; segmentIndex < drawing.SegmentCount; segmentIndex++)
        {
            bool hasSegment = drawing.TryGetSegment(segmentIndex, out ScPoint start, out ScPoint end);
            if (!hasSegment)
            {
                continue;
            }

            double distance = ScPoint.PreciseDistance(start, end);
            double bearing = CalculateBearing(start, end);
            // Segment corrections are looked up by layer, lot, block, segment index and vertex
            // count, so the same lot on another layer or block gets no correction.
            if (correctionResolver.TryGetCorrection(
                drawing.LayerName,
                drawingLotNo,
                blockNo,
                segmentIndex,
                drawing.Vertices.Count,
                out LdcCorrectedSegmentData segmentCorrectedGeometry))
            {
                if (segmentCorrectedGeometry.HasDistanceCorrection)
                {
                    distance = segmentCorrectedGeometry.Distance;
                }
                if (segmentCorrectedGeometry.HasBearingCorrection && segmentCorrectedGeometry.Bearing is not null)
                {
                    bearing = GeoMath.RotateBearing(segmentCorrectedGeometry.Bearing.Azimuth, start, end);
                }
            }
            DmsBearing bearingInfo = ToCarrBearingParts(bearing);
            LotIdentity adjacent = GetAdjoiningParcel(
                drawing,
                adjoiningEntities,
                start,
                end,
                drawingLotNo,
                currentPlanNo,
                exportMode);
            int fromBoundary = segmentIndex + 1;
            // Numbering wraps back to the first boundary; for example, four segments give 1→2,
            // 2→3, 3→4 and 4→1.
            int toBoundary = segmentIndex == drawing.SegmentCount - 1 ? 1 : segmentIndex + 2;
            // The coordinate is the segment's start point, and the plan column falls back to the
            // neighbour's plan number outside Standard mode.
            results.Add(new PlanAdjacentInfo(
                fromBoundary.ToString(Culture),
                toBoundary.ToString(Culture),
                bearingInfo.NorthSouth,
                bearingInfo.Degrees,
                bearingInfo.Minutes,
                bearingInfo.EastWest,
                ToPreciseString(distance, distanceRounding),
                ToCoordinateString(start.PreciseY, coordinateRounding),
                ToCoordinateString(start.PreciseX, coordinateRounding),
                CalculateDirection(currentCenter, start, end),
                adjacent.LotNo,
                adjacent.BlockNo,
                exportMode == ExportMode.Standard ? currentPlanNo : adjacent.PlanNo));
        }

        return results;
    }

    /// <summary>
    /// Finds the first entity in list order whose geometry holds the whole segment and whose lot
    /// number is not blank and differs from the current one, ignoring case. Standard mode searches
    /// the road layer first and then the lot layer. Other modes accept any layer except the temp
    /// layer. If nothing matches, the identity is empty.
    /// </summary>
    private static LotIdentity GetAdjoiningParcel(
        ScPolyline current,
        IReadOnlyList<ScEntity> adjoiningEntities,
        ScPoint start,
        ScPoint end,
        string currentLotNo,
        string currentPlanNo,
        ExportMode exportMode)
    {
        if (exportMode == ExportMode.Standard)
        {
            LotIdentity roadLot = GetAdjoiningParcelOnLayer(current, adjoiningEntities, start, end, currentLotNo, currentPlanNo, exportMode, StringTable.RoadLayer());
            if (!roadLot.IsEmpty)
            {
                return roadLot;
            }

            return GetAdjoiningParcelOnLayer(current, adjoiningEntities, start, end, currentLotNo, currentPlanNo, exportMode, StringTable.LotLayer());
        }

        foreach (ScEntity adjacent in adjoiningEntities)
        {
            // The reference check leaves out the current polyline when it also appears among the
            // neighbours.
            if (ReferenceEquals(adjacent, current)
                || adjacent.LayerName.Equals(StringTable.TempLayer(), StringComparison.OrdinalIgnoreCase)
                || !PointsAreOnline(start, end, adjacent))
            {
                continue;
            }

            string adjacentLotNo = GetLotNo(adjacent);
            if (!IsBlankBlock(adjacentLotNo) && !adjacentLotNo.Equals(currentLotNo, StringComparison.OrdinalIgnoreCase))
            {
                return CreateLotIdentity(adjacentLotNo, adjacent, currentPlanNo, exportMode);
            }
        }

        return LotIdentity.Empty;
    }

    /// <summary>
    /// Applies the same filter as the non-Standard search, limited to one named layer; the first
    /// match in list order wins.
    /// </summary>
    private static LotIdentity GetAdjoiningParcelOnLayer(
        ScPolyline current,
        IReadOnlyList<ScEntity> adjoiningEntities,
        ScPoint start,
        ScPoint end,
        string currentLotNo,
        string currentPlanNo,
        ExportMode exportMode,
        string layerName)
    {
        foreach (ScEntity adjacent in adjoiningEntities)
        {
            if (ReferenceEquals(adjacent, current)
                || !adjacent.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase)
                || !PointsAreOnline(start, end, adjacent))
            {
                continue;
            }

            string adjacentLotNo = GetLotNo(adjacent);
            if (!IsBlankBlock(adjacentLotNo) && !adjacentLotNo.Equals(currentLotNo, StringComparison.OrdinalIgnoreCase))
            {
                return CreateLotIdentity(adjacentLotNo, adjacent, currentPlanNo, exportMode);
            }
        }

        return LotIdentity.Empty;
    }

    /// <summary>
    /// Turns a neighbour's lot text into a label, block and plan number, testing cases in order.
    /// Road layer neighbours give a title-cased label only. Standard lot neighbours give a prefixed
    /// label joined to the plan number. Detailed lot, road lot and alley neighbours get
    /// layer-specific prefixes. Everything else falls through to comma parsing. The text is already
    /// known to be non-blank, so after trimming its first character always exists.
    /// </summary>
    private static LotIdentity CreateLotIdentity(string lotText, ScEntity adjacent, string planNo, ExportMode exportMode)
    {
        string lotNo = lotText.Trim();
        if (adjacent.LayerName.Equals(StringTable.RoadLayer(), StringComparison.OrdinalIgnoreCase))
        {
            return new LotIdentity(NormalizeLotNo(lotNo), string.Empty, string.Empty);
        }

        if (exportMode == ExportMode.Standard && adjacent.LayerName.Equals(StringTable.LotLayer(), StringComparison.OrdinalIgnoreCase))
        {
            return new LotIdentity(
                NormalizeLotNo(StringTable.LotPrefix() + lotNo + StringTable.ListSeparator() + planNo),
                string.Empty,
                planNo);
        }

        if (exportMode == ExportMode.Detailed)
        {
            if (adjacent.LayerName.Equals(StringTable.LotLayer(), StringComparison.OrdinalIgnoreCase))
            {
                // The lot prefix is added only to labels starting with a digit; other labels are
                // title-cased, and the neighbour's own block, when it has one, is appended.
                string label = char.IsDigit(lotNo[0]) ? StringTable.LotPrefix() + lotNo : NormalizeLotNo(lotNo);
                string adjacentBlockNo = GetBlockNo(adjacent);
                if (!string.IsNullOrWhiteSpace(adjacentBlockNo))
                {
                    label = label + StringTable.BlockSeparator() + adjacentBlockNo;
                }
                return new LotIdentity(label, string.Empty, planNo);
            }

            if (adjacent.LayerName.Equals(StringTable.RoadLotLayer(), StringComparison.OrdinalIgnoreCase)
                || adjacent.LayerName.Equals(StringTable.AlleyLayer(), StringComparison.OrdinalIgnoreCase))
            {
                string prefix = adjacent.LayerName.Equals(StringTable.RoadLotLayer(), StringComparison.OrdinalIgnoreCase)
                    ? StringTable.RoadLotPrefix()
                    : StringTable.AlleyPrefix();
                // Text that already starts with the road prefix or the alley layer name is only
                // title-cased; otherwise a label starting with a digit gets the road-lot or alley
                // prefix.
                string label = lotNo.StartsWith(StringTable.RoadPrefix(), StringComparison.OrdinalIgnoreCase)
                    || lotNo.StartsWith(StringTable.AlleyLayer(), StringComparison.OrdinalIgnoreCase)
                        ? NormalizeLotNo(lotNo)
                        : char.IsDigit(lotNo[0]) ? prefix + lotNo : NormalizeLotNo(lotNo);
                return new LotIdentity(label, string.Empty, planNo);
            }
        }

        // Text made only of commas and spaces, such as ",,", leaves no parts and gives an empty
        // identity.
        string[] parts = lotNo.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return LotIdentity.Empty;
        }

        string firstPart = parts[0];
        // After the first part, a part starting with the block prefix becomes the block, with the
        // last such part winning; a part holding a qualifier marker is appended to the label; any
        // other part is dropped.
        string lotLabel = char.IsDigit(firstPart[0]) ? StringTable.LotPrefix() + firstPart : NormalizeLotNo(firstPart);
        string blockNo = string.Empty;
        for (int index = 1; index < parts.Length; index++)
        {
            string part = parts[index];
            if (part.StartsWith(StringTable.BlockPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                blockNo = part;
            }
            else if (part.Contains(StringTable.LotQualifierMarker1(), StringComparison.OrdinalIgnoreCase)
                || part.Contains(StringTable.LotQualifierMarker2(), StringComparison.OrdinalIgnoreCase)
                || part.Contains(StringTable.LotQualifierMarker3(), StringComparison.OrdinalIgnoreCase))
            {
                lotLabel = lotLabel + StringTable.ListSeparator() + part;
            }
        }

        // The XData block is used only for lot layer neighbours, and only when the text carried no
        // block part.
        if (string.IsNullOrWhiteSpace(blockNo) && adjacent.LayerName.Equals(StringTable.LotLayer(), StringComparison.OrdinalIgnoreCase))
        {
            blockNo = GetBlockNo(adjacent);
        }

        // Only lot, road lot and alley neighbours carry a plan number; any other layer gives an
        // empty one.
        string adjacentPlanNo = adjacent.LayerName.Equals(StringTable.LotLayer(), StringComparison.OrdinalIgnoreCase)
            || adjacent.LayerName.Equals(StringTable.RoadLotLayer(), StringComparison.OrdinalIgnoreCase)
            || adjacent.LayerName.Equals(StringTable.AlleyLayer(), StringComparison.OrdinalIgnoreCase)
                ? planNo
                : string.Empty;
        return new LotIdentity(lotLabel, blockNo, adjacentPlanNo);
    }

    /// <summary>
    /// Lines and polylines are the only entity types tested, so anything else never matches. Both
    /// ends of the segment must lie on one single edge, so a segment that runs across two collinear
    /// edges of the neighbour is not matched.
    /// </summary>
    private static bool PointsAreOnline(ScPoint start, ScPoint end, ScEntity entity)
    {
        if (entity is ScLine line)
        {
            return SegmentLiesOn(start, end, line.Start, line.End);
        }

        if (entity is not ScPolyline polyline)
        {
            return false;
        }

        IReadOnlyList<ScPoint> vertices = polyline.Vertices;
        // Edges between consecutive vertices are tested, then the closing edge from the last
        // vertex back to the first when the polyline has one.
        for (int index = 0; index < vertices.Count - 1; index++)
        {
            if (SegmentLiesOn(start, end, vertices[index], vertices[index + 1]))
            {
                return true;
            }
        }

        // The closing edge is tested only when the polyline reports as many segments as vertices,
        // which is how a closed outline shows here.
        if (vertices.Count > 1
            && polyline.SegmentCount == vertices.Count
            && polyline.TryGetSegment(vertices.Count - 1, out ScPoint closeStart, out ScPoint closeEnd)
            && SegmentLiesOn(start, end, closeStart, closeEnd))
        {
            return true;
        }

        return false;
    }

    private static bool SegmentLiesOn(ScPoint start, ScPoint end, ScPoint segmentStart, ScPoint segmentEnd)
    {
        return IsPointOnSegment(start, segmentStart, segmentEnd) && IsPointOnSegment(end, segmentStart, segmentEnd);
    }

    /// <summary>
    /// Uses a distance-sum test: the point counts as on the segment when the two distances to its
    /// ends add up to the segment length within 0.05. For example, on a segment of length 10, a
    /// point 0.5 off the middle gives 2 × √25.25 ≈ 10.0499 and passes, so the tolerance is loosest
    /// at the middle.
    /// </summary>
    private static bool IsPointOnSegment(ScPoint point, ScPoint segmentStart, ScPoint segmentEnd)
    {
        double segmentLength = ScPoint.PreciseDistance(segmentStart, segmentEnd);
        double toStart = ScPoint.PreciseDistance(point, segmentStart);
        double toEnd = ScPoint.PreciseDistance(point, segmentEnd);
        return Math.Abs(segmentLength - (toStart + toEnd)) < 0.05;
    }

    /// <summary>
    /// Splits an azimuth into a quadrant bearing, with degrees truncated and minutes rounded. For
    /// example, 135.5 gives South 44°30' East. Exact boundaries fall to the lower quadrant: 90
    /// gives North 90 East and 180 gives South 0 East. Seconds are not kept.
    /// </summary>
    private static DmsBearing ToCarrBearingParts(double bearing)
    {
        bearing = NormalizeAngle(bearing);
        string northSouth;
        string eastWest;
        double angle;
        if (bearing <= 90d)
        {
            northSouth = StringTable.North();
            eastWest = StringTable.East();
            angle = bearing;
        }
        else if (bearing <= 180d)
        {
            northSouth = StringTable.South();
            eastWest = StringTable.East();
            angle = 180d - bearing;
        }
        else if (bearing <= 270d)
        {
            northSouth = StringTable.South();
            eastWest = StringTable.West();
            angle = bearing - 180d;
        }
        else
        {
            northSouth = StringTable.North();
            eastWest = StringTable.West();
            angle = 360d - bearing;
        }

        int degrees = (int)angle;
        int minutes = (int)Math.Round((angle - degrees) * 60d);
        // Rounding can reach 60 minutes; for example, an angle of 10.9999 gives 59.994, which
        // rounds to 60 and is carried to 11°0'.
        if (minutes >= 60)
        {
            degrees += minutes / 60;
            minutes %= 60;
        }

        return new DmsBearing(
            northSouth,
            degrees.ToString(Culture),
            minutes.ToString(Culture),
            eastWest);
    }

    private static string ToPreciseString(double value, int decimals)
    {
        return value.ToString(Culture);
    }

    /// <summary>
    /// Rounds half away from zero, so 2.5 at zero decimals gives 3 rather than banker's 2. Decimals
    /// are clamped to 0..10, wider than the 0..8 that GetPlanRounding already applies.
    /// </summary>
    private static string ToCoordinateString(double value, int decimals)
    {
        decimals = Math.Clamp(decimals, 0, 10);
        double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        return rounded.ToString(Culture);
    }

    /// <summary>
    /// Passing the easting difference first to Atan2 measures clockwise from north (+Y); for
    /// example, (0,0)→(1,1) gives 45 and (0,0)→(-1,0) gives -90, which normalises to 270.
    /// </summary>
    private static double CalculateBearing(ScPoint start, ScPoint end)
    {
        return NormalizeAngle(Math.Atan2(end.PreciseX - start.PreciseX, end.PreciseY - start.PreciseY) * 180d / Math.PI);
    }

    private static double NormalizeAngle(double angle)
    {
        // The remainder keeps the sign of the input, so negative angles need 360 added; for
        // example, -90 gives 270 and 720 gives 0.
        double normalized = angle % 360d;
        return normalized < 0d ? normalized + 360d : normalized;
    }

    /// <summary>
    /// An empty polyline gets the point (0,0) instead of a division by zero.
    /// </summary>
    private static ScPoint GetCentroid(ScPolyline drawing)
    {
        if (drawing.Vertices.Count == 0)
        {
            return new ScPoint(0d, 0d, 0d);
        }

        double sumX = 0d;
        double sumY = 0d;
        foreach (ScPoint vertex in drawing.Vertices)
        {
            sumX += vertex.PreciseX;
            sumY += vertex.PreciseY;
        }

        return new ScPoint(sumX / drawing.Vertices.Count, sumY / drawing.Vertices.Count, 0d);
    }

    /// <summary>
    /// Places the segment midpoint in a quadrant around the centre, with zero offsets counting as
    /// north or east; for example, centre (0,0) and midpoint (0,-3) give the south-east value.
    /// </summary>
    private static string CalculateDirection(ScPoint center, ScPoint start, ScPoint end)
    {
        double midX = (start.PreciseX + end.PreciseX) / 2d;
        double midY = (start.PreciseY + end.PreciseY) / 2d;
        double deltaX = midX - center.PreciseX;
        double deltaY = midY - center.PreciseY;
        if (deltaX >= 0d && deltaY >= 0d)
        {
            return StringTable.DirectionNorthEast();
        }
        if (deltaX >= 0d && deltaY < 0d)
        {
            return StringTable.DirectionSouthEast();
        }
        if (deltaX < 0d && deltaY < 0d)
        {
            return StringTable.DirectionSouthWest();
        }
        return StringTable.DirectionNorthWest();
    }

    /// <summary>
    /// Uses the first XData string that is a JSON object holding one of the four lot keys with a
    /// non-blank value. If there is none, it uses the first XData string as it stands, even if it
    /// is not a lot number. With no strings at all it returns the unknown marker, which
    /// IsBlankBlock treats as blank.
    /// </summary>
    private static string GetLotNo(ScEntity entity)
    {
        foreach (string item in GetXDataStrings(entity))
        {
            if (TryReadJsonValue(
                item,
                new[] { StringTable.LotJsonKey1(), StringTable.LotJsonKey2(), StringTable.LotJsonKey3(), StringTable.LotJsonKey4() },
                out string? value))
            {
                return value ?? string.Empty;
            }
        }

        return GetXDataStrings(entity).FirstOrDefault() ?? StringTable.UnknownValue();
    }

    /// <summary>
    /// Checks each XData string in order: the block label prefix first, then the plain block
    /// prefix, then JSON block keys. The first hit ends the search even when CleanValue turns it
    /// into empty. As a last resort, a third string holding the prefix anywhere has both prefixes
    /// removed. Otherwise the result is empty.
    /// </summary>
    private static string GetBlockNo(ScEntity entity)
    {
        foreach (string item in GetXDataStrings(entity))
        {
            string text = item.Trim();
            if (text.StartsWith(StringTable.BlockLabelPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                return CleanValue(text.Substring(StringTable.BlockLabelPrefix().Length));
            }

            if (text.StartsWith(StringTable.BlockPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                return CleanValue(text.Substring(StringTable.BlockPrefix().Length));
            }

            if (TryReadJsonValue(
                text,
                new[] { StringTable.BlockJsonKey1(), StringTable.BlockJsonKey2(), StringTable.BlockJsonKey3(), StringTable.BlockJsonKey4() },
                out string? value))
            {
                return CleanValue(value);
            }
        }

        List<string> items = GetXDataStrings(entity);
        if (items.Count >= 3 && items[2].Contains(StringTable.BlockPrefix(), StringComparison.OrdinalIgnoreCase))
        {
            return CleanValue(items[2]
                .Replace(StringTable.BlockLabelPrefix(), string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(StringTable.BlockPrefix(), string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim());
        }

        return string.Empty;
    }

    /// <summary>
    /// Trims whitespace, then any leading or trailing dash, colon, hash or comma, so "  #12- "
    /// becomes "12"; placeholder words become empty.
    /// </summary>
    private static string CleanValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        string trimmed = value.Trim().Trim('-', ':', '#', ',');
        return IsPlaceholderValue(trimmed) ? string.Empty : trimmed;
    }

    private static bool IsPlaceholderValue(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            || value.Equals(StringTable.PlaceholderValue1(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.PlaceholderValue2(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.PlaceholderValue3(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.PlaceholderValue4(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.UnknownValue(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.PlaceholderValue5(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.PlaceholderValue6(), StringComparison.OrdinalIgnoreCase)
            || value.Equals(StringTable.PlaceholderValue7(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only non-blank items with group code 1000, the XData string code, trimmed and in their
    /// stored order; GetLotNo and GetBlockNo call this again for each pass.
    /// </summary>
    private static List<string> GetXDataStrings(ScEntity entity)
    {
        return entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select(item => item.StringValue.Trim())
            .ToList();
    }

    /// <summary>
    /// Parses only text that starts with the JSON object opener, and malformed JSON just returns
    /// false. Keys are tried in the order given and matched without regard to case, so with keys
    /// [a, b] the text {"b":"1","a":"2"} gives "2". When the first matching key has a blank value,
    /// the method returns false without trying the remaining keys.
    /// </summary>
    private static bool TryReadJsonValue(string text, string[] keys, out string? result)
    {
        result = null;
        if (!text.TrimStart().StartsWith(StringTable.JsonObjectStart(), StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            foreach (string key in keys)
            {
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        // A non-string value such as a number is read as its JSON text.
                        result = property.Value.ValueKind == JsonValueKind.String
                            ? property.Value.GetString()
                            : property.Value.ToString();
                        return !string.IsNullOrWhiteSpace(result);
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    /// <summary>
    /// The area comes from the vertices alone and is written with the invariant culture.
    /// </summary>
    private static string BuildAreaString(ScPolyline drawing, bool useDetailedFormat)
    {
        double area = CalculateArea(drawing);
        return useDetailedFormat
            ? area.ToString(Culture)
            : area.ToString(Culture);
    }

    /// <summary>
    /// Uses the shoelace formula with coordinates taken relative to the first vertex, which keeps
    /// the cross products small for large survey coordinates. The absolute value makes the winding
    /// direction irrelevant. For example, the square (0,0),(10,0),(10,10),(0,10) sums to 200 and
    /// gives 100.
    /// </summary>
    private static double CalculateArea(ScPolyline drawing)
    {
        double sum = 0d;
        IReadOnlyList<ScPoint> vertices = drawing.Vertices;
        if (vertices.Count == 0)
        {
            return 0d;
        }

        double baseX = vertices[0].PreciseX;
        double baseY = vertices[0].PreciseY;
        for (int index = 0; index < vertices.Count; index++)
        {
            ScPoint current = vertices[index];
            ScPoint next = index == vertices.Count - 1 ? vertices[0] : vertices[index + 1];
            sum += (current.PreciseX - baseX) * (next.PreciseY - baseY) - (next.PreciseX - baseX) * (current.PreciseY - baseY);
        }

        return Math.Abs(sum) / 2d;
    }

    /// <summary>
    /// Parses the leading digits of the block, so "12A" gives 12, while "A12", an empty block or an
    /// overflowing number give int.MaxValue and sort last.
    /// </summary>
    private static int GetNumericBlockNo(ScPolyline drawing)
    {
        return int.TryParse(GetLeadingDigits(GetBlockNo(drawing)), NumberStyles.Integer, Culture, out int value)
            ? value
            : int.MaxValue;
    }

    private static int GetNumericLotNo(ScPolyline drawing)
    {
        return int.TryParse(GetLeadingDigits(GetLotNo(drawing)), NumberStyles.Integer, Culture, out int value)
            ? value
            : int.MaxValue;
    }

    /// <summary>
    /// Stops at the first non-digit; a value that does not start with a digit gives an empty
    /// string, which the callers' parse rejects.
    /// </summary>
    private static string GetLeadingDigits(string value)
    {
        int length = 0;
        while (length < value.Length && char.IsDigit(value[length]))
        {
            length++;
        }

        return length != 0 ? value.Substring(0, length) : string.Empty;
    }

    /// <summary>
    /// Used for lot numbers as well as blocks: whitespace or the unknown marker, compared without
    /// regard to case, counts as blank.
    /// </summary>
    private static bool IsBlankBlock(string value)
    {
        return string.IsNullOrWhiteSpace(value) || value.Equals(StringTable.UnknownValue(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing parts become empty strings but keep their separators, so the four positions always
    /// stay in the same place in the joined text.
    /// </summary>
    private static string BuildOrigin(IReadOnlyDictionary<string, string> planMetadata)
    {
        return string.Join(StringTable.ListSeparator(), new[]
        {
            GetValue(planMetadata, StringTable.LocationKey1(), GetValue(planMetadata, StringTable.LegacyLocationKey1())),
            GetValue(planMetadata, StringTable.LocationKey2(), GetValue(planMetadata, StringTable.LegacyLocationKey2())),
            GetValue(planMetadata, StringTable.LocationKey3(), GetValue(planMetadata, StringTable.LegacyLocationKey3())),
            GetValue(planMetadata, StringTable.LocationKey4(), GetValue(planMetadata, StringTable.LegacyLocationKey4()))
        });
    }

    /// <summary>
    /// Every value is turned into a string; a dictionary or data value of a shape CopyValues does
    /// not handle adds nothing.
    /// </summary>
    internal static Dictionary<string, string> BuildSidecarMetadata(CadNodSidecarData loadedPlanData)
    {
        // Keys are case-insensitive, and later sources overwrite earlier ones: key-value data,
        // then dictionaries, then seltano data, then the survey dictionary, and finally the
        // store's own values.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CopyValues(loadedPlanData.KeyValueData, metadata);
        foreach (Dictionary<string, object> dictionary in loadedPlanData.Dictionaries.Values)
        {
            CopyValues(dictionary, metadata);
        }
        foreach (object value in loadedPlanData.SeltaNoData.Values)
        {
            CopyValues(value, metadata);
        }
        // The survey dictionary overwrites any same-named key from the earlier sources.
        foreach (KeyValuePair<string, string> pair in SurveyInfoSidecar.ReadSurveyDictionary(loadedPlanData))
        {
            metadata[pair.Key] = pair.Value;
        }
        SidecarStore.CopyAllValuesInto(loadedPlanData, metadata);
        return metadata;
    }

    /// <summary>
    /// Handles only string dictionaries, object dictionaries and JSON objects; null, JSON arrays or
    /// scalars and any other type are skipped without error.
    /// </summary>
    private static void CopyValues(object? source, Dictionary<string, string> target)
    {
        switch (source)
        {
            case Dictionary<string, string> stringValues:
                foreach (KeyValuePair<string, string> pair in stringValues)
                {
                    target[pair.Key] = pair.Value;
                }
                break;
            case Dictionary<string, object> objectValues:
                foreach (KeyValuePair<string, object> pair in objectValues)
                {
                    target[pair.Key] = ConvertToString(pair.Value);
                }
                break;
            case JsonElement { ValueKind: JsonValueKind.Object } element:
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    target[property.Name] = ConvertToString(property.Value);
                }
                break;
        }
    }

    /// <summary>
    /// JSON strings are unquoted, other JSON values keep their raw text, and any other value is
    /// formatted with the invariant culture, so 1.5 becomes "1.5".
    /// </summary>
    private static string ConvertToString(object? value)
    {
        return value switch
        {
            null => string.Empty,
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
            JsonElement element => element.ToString(),
            _ => Convert.ToString(value, Culture) ?? string.Empty
        };
    }

    /// <summary>
    /// Builds the summary that is stored after a successful run: the fixed format and generator
    /// fields, the resolved plan number and date, the mode names, the output folder and the file
    /// count. The corrections flag is stored as "true" or "false", and the timestamp is the current
    /// UTC time in invariant format.
    /// </summary>
    private static Dictionary<string, string> BuildPersistentSurveyPlanMetadata(
        GenerateEtdRequest request,
        string planNo,
        string planDate,
        string outputDirectory,
        int outputCount)
    {
        string procedureType = request.ProcedureType == GenerateEtdProcedureType.Euclid
            ? StringTable.EuclidProcedureName()
            : StringTable.TorrensProcedureName();
        string processingMode = request.ProcessingMode == GenerateEtdProcessingMode.Proposed
            ? StringTable.ProposedModeName()
            : StringTable.ResultantModeName();
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.ExportFormatKey()] = StringTable.EtdFolderName(),
            [StringTable.ExportSourceKey()] = StringTable.ExportSourceValue(),
            [StringTable.ExportTypeKey()] = StringTable.ExportTypeValue(),
            [StringTable.OutputKindKey()] = StringTable.EtdFolderName(),
            [StringTable.SchemaKey()] = StringTable.SchemaValue(),
            [StringTable.ProcedureTypeKey()] = procedureType,
            [StringTable.PlanNoKey()] = planNo,
            [StringTable.PlanDateKey()] = planDate,
            [StringTable.ProcessingModeKey()] = processingMode,
            [StringTable.UseConformanceCorrectionsKey()] = request.UseConformanceCorrections.ToString().ToLowerInvariant(),
            [StringTable.OutputDirectoryKey()] = outputDirectory,
            [StringTable.OutputFileCountKey()] = outputCount.ToString(Culture),
            [StringTable.GeneratorKey()] = StringTable.EtdFolderName(),
            [StringTable.VersionKey()] = StringTable.VersionValue(),
            [StringTable.GeneratedAtKey()] = DateTimeOffset.UtcNow.ToString(Culture)
        };
    }

    /// <summary>
    /// A bare file name such as "plan.dwg" has no directory part, so it falls back to the named
    /// folder under the user's Documents.
    /// </summary>
    private static string ResolveOutputDirectory(string? activeDocumentPath)
    {
        if (!string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            string? directory = Path.GetDirectoryName(activeDocumentPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                return directory;
            }
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            StringTable.DefaultOutputFolderName());
    }

    /// <summary>
    /// Falls back from the file name without its extension, to the document title, to a fixed
    /// default, so the result is never blank.
    /// </summary>
    private static string ResolveBaseName(string? activeDocumentPath, string? activeDocumentTitle)
    {
        if (!string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            string fileName = Path.GetFileNameWithoutExtension(activeDocumentPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }

        if (!string.IsNullOrWhiteSpace(activeDocumentTitle))
        {
            return activeDocumentTitle;
        }

        return StringTable.DefaultBaseName();
    }

    /// <summary>
    /// Removes every character that is invalid in a file name on the running platform and trims the
    /// rest; "A/B" gives "AB", and a value with nothing left gives the default name.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = new HashSet<char>();
        foreach (char invalidChar in Path.GetInvalidFileNameChars())
        {
            invalidChars.Add(invalidChar);
        }

        string sanitized = new string(value.Where(character => !invalidChars.Contains(character)).ToArray());
        return !string.IsNullOrWhiteSpace(sanitized) ? sanitized.Trim() : StringTable.DefaultFileName();
    }

    /// <summary>
    /// Clamps parsed values to 0..8, so "12" gives 8 and "-1" gives 0; an unparsable or missing
    /// value gives the default.
    /// </summary>
    private static int GetPlanRounding(IReadOnlyDictionary<string, string> planMetadata, string key, int defaultValue)
    {
        return int.TryParse(GetValue(planMetadata, key), NumberStyles.Integer, Culture, out int value)
            ? Math.Clamp(value, 0, 8)
            : defaultValue;
    }

    /// <summary>
    /// Tries the primary key, then the fallback key, then the default; thousands separators are
    /// accepted, so "20,000.5" parses as 20000.5.
    /// </summary>
    private static double GetDoubleMetadata(
        IReadOnlyDictionary<string, string> planMetadata,
        string key,
        string fallbackKey,
        double defaultValue)
    {
        if (double.TryParse(GetValue(planMetadata, key), NumberStyles.Float | NumberStyles.AllowThousands, Culture, out double value))
        {
            return value;
        }

        return double.TryParse(GetValue(planMetadata, fallbackKey), NumberStyles.Float | NumberStyles.AllowThousands, Culture, out value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// A missing key and a whitespace-only value are treated the same, and any value returned is
    /// trimmed.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> planMetadata, string key, string defaultValue = "")
    {
        return planMetadata.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : defaultValue;
    }

    /// <summary>
    /// Returns the first non-blank candidate, trimmed, or an empty string when all candidates are
    /// blank or null.
    /// </summary>
    private static string ResolvePlanNo(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Lowercases first because title casing leaves all-capital words unchanged; for example, "ROAD
    /// LOT" becomes "Road Lot".
    /// </summary>
    private static string NormalizeLotNo(string value)
    {
        return TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// The quadrant letters plus whole degrees and minutes, already formatted as invariant strings
    /// for the CSV.
    /// </summary>
    private readonly record struct DmsBearing(string NorthSouth, string Degrees, string Minutes, string EastWest);

    /// <summary>
    /// Empty and IsEmpty treat an identity whose three parts are all blank as no neighbour, which
    /// makes the Standard search go on from road lots to lots.
    /// </summary>
    private sealed record LotIdentity(string LotNo, string BlockNo, string PlanNo)
    {
        public static LotIdentity Empty { get; } = new(string.Empty, string.Empty, string.Empty);

        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(LotNo)
            && string.IsNullOrWhiteSpace(BlockNo)
            && string.IsNullOrWhiteSpace(PlanNo);
    }

    /// <summary>
    /// Standard is used for Torrens, Legacy for Euclid resultant runs and Detailed for Euclid
    /// proposed runs; the mode decides the plan-number column and how neighbour labels are built.
    /// </summary>
    private enum ExportMode
    {
        Standard = 0,
        Legacy = 1,
        Detailed = 2
    }
}
