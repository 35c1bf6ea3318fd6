/*
 * Assigns neighbouring parcel names to the edges of a closed lot polyline, and draws features that
 * are derived from those assignments. Each assignment lives in the drawing as a line on the
 * temp-line layer. That line carries extended data holding the parcel name and the lot number, and
 * it has a rotated text label placed outside the lot. The full edge list of each lot is also
 * mirrored to a JSON file beside the drawing and to the sidecar data. Reading prefers lines
 * already in the drawing, then the JSON file, then a blank list with one entry per lot edge. The
 * automatic pass chains the temp lines of each lot and classifies them by their parcel text as
 * river, water body or road. It then offsets the chained path away from the lot to draw banks,
 * road edges and easements, optionally trims easements, and adds everything in one undoable batch.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CadImport;
using Collections;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Parcel;

namespace Workflows;

/// <summary>
/// Holds no instance state; every call works only on the drawing, sidecar data and path it
/// receives. Entry points that create entities add them in one AddEntitiesWithUndo batch near the
/// end. Removals of replaced lines, labels and generated features go through RemoveEntity one by
/// one before that batch.
/// </summary>
public sealed class AdjoiningParcelWorkflow
{
    public const string AdjoiningParcelApplicationName = "AdjoiningParcel";
    public const string AdjoiningLotsDictionaryKey = "AdjoiningLots";
    public const string CustomDataKey = "SeltaNoCustomData";
    public const string CustomDataTextKey = "SeltaNoCustomData_TEXT";
    public const string TempLineLayerName = "tempLine";
    public const string MotherLotKey = "MotherLot";
    public const string AdjoiningParcelNumberKey = "AdjoiningParcelNo";
    public const string RiverCreekLayer = "River_Creek";
    public const string WaterBodyLayerName = "WaterBody";
    public const string EasementLayerName = "Easement";
    public const string AdjoiningParcelLineLayerName = "AdjoiningParcelLine";
    private const string ResultantLotLayerName = "ResultantLot";
    private const double SameSideTolerance = 0.05;
    private const double DegenerateLengthTolerance = 0.001;
    private const double ExtensionStepMeters = 6.0;
    private const double EdgeOffsetMultiplier = 1.5;
    private const double RoadWidthInsetMultiplier = 4.0;
    private const double RoadFarOffsetFactor = 0.1;

    public IReadOnlyList<string> GetPolylineNames(CadDrawing drawing)
    {
        // Lot numbers are de-duplicated and sorted ignoring case, so "12a" and "12A" appear once.
        // Which spelling survives depends on which one Distinct meets first in the drawing.
        var lotNumbers = new List<string>();
        lotNumbers.AddRange(EnumerateNamedLotPolylines(drawing)
            .Select(t => t.LotNumber)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
        return new ListReadOnlyWrapper<string>(lotNumbers);
    }

    public IReadOnlyList<AdjoiningParcel> ResolveAdjoiningRecords(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        string lotNumber,
        string drawingPath,
        out string statusMessage)
    {
        statusMessage = string.Empty;
        // FindLot matches through LotNumbersMatch, so the number given may differ from the stored
        // one in case, in surrounding spaces or by occurrences of the StringTable.bDQ() text.
        var motherLot = FindLot(drawing, lotNumber);
        if (motherLot == null)
        {
            // An unknown lot yields an empty list, not a list of blank edges, together with a
            // message built around the lot number.
            statusMessage = StringTable.cJk() + lotNumber + StringTable.aRH();
            return Array.Empty<AdjoiningParcel>();
        }

        // Temp lines already in the drawing take precedence over the JSON file. When any line of
        // this lot maps to an edge, the result is rebuilt from the lot's vertices with those names
        // filled in and blank names elsewhere, so it has one entry per vertex.
        var adjoiningLines = GetAdjoiningTempLines(drawing, motherLot, lotNumber);
        if (adjoiningLines.Count > 0)
        {
            return BuildDefinitions(motherLot, adjoiningLines);
        }

        // The JSON file is read only when no temp line matched. An entry holding an empty list for
        // this lot counts as not found and falls through to the blank list. The lookup in the file
        // uses the lot number exactly as given, unlike the drawing search.
        if (TryLoadManagedEdges(
                lotNumber,
                CreateGraphJsonPath(drawingPath),
                out var savedDefinitions,
                out var loadError) &&
            savedDefinitions.Count > 0)
        {
            return savedDefinitions;
        }

        // A read or parse failure is reported through statusMessage but does not stop the call;
        // the caller still receives the blank per-edge list.
        if (!string.IsNullOrWhiteSpace(loadError))
        {
            statusMessage = loadError;
        }

        // An empty assignment map gives one definition per lot edge, each with an empty
        // AdjoiningParcel. For a four-vertex lot that is four entries: 1-2, 2-3, 3-4 and 4-1.
        return BuildDefinitions(motherLot, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
    }

    public AdjoiningParcelOperationResult CommitAdjoiningParcels(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        string lotNumber,
        IReadOnlyList<AdjoiningParcel> definitions,
        string drawingPath)
    {
        // Validation comes before any write, so a blank lot number leaves the drawing, the JSON
        // file and the sidecar untouched.
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJL());
        }

        // The JSON report is written before the drawing is touched, and whether or not the lot
        // exists in the drawing. The file can therefore hold definitions for a lot that
        // RenderManagedEdges then skips with a count of zero.
        WriteManagedEdgeJsonReport(lotNumber, definitions, CreateGraphJsonPath(drawingPath));
        // removeExistingLines is false here. Lines already on an edge keep their geometry and only
        // get new extended data and a fresh label. An edge given a blank name loses its line.
        var savedCount = RenderManagedEdges(drawing, sidecarData, lotNumber, definitions, removeExistingLines: false);
        RecordOperation(
            sidecarData,
            lotNumber,
            definitions,
            StringTable.cJl(),
            savedCount,
            null);
        // MarkDirty runs even when nothing was rendered, and the success result is returned
        // whatever savedCount is.
        drawing.MarkDirty();

        return AdjoiningParcelOperationResult.CreateSuccess(
            StringTable.cJM() + lotNumber + StringTable.BbE(),
            savedCount);
    }

    public AdjoiningParcelOperationResult CommitAdjoiningParcelsAutomatic(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        string lotNumber,
        IReadOnlyList<AdjoiningParcel> definitions,
        AdjoiningParcelAutomaticOptions options,
        string drawingPath)
    {
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJL());
        }

        // At least one definition must carry a non-blank parcel name. Otherwise the steps below
        // would delete every temp line of the lot and recreate none, so nothing is written.
        if (!definitions.Any(definition => !string.IsNullOrWhiteSpace(definition.AdjoiningParcel)))
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJm());
        }

        // Every text on the label layer is removed here, for all lots and not only this one.
        // RenderManagedEdges then recreates labels only for this lot's named edges.
        RemoveAdjoiningLabels(drawing);
        WriteManagedEdgeJsonReport(lotNumber, definitions, CreateGraphJsonPath(drawingPath));
        // With removeExistingLines true, every temp line of the lot is deleted first. Each named
        // edge is then redrawn from the lot's current vertices through TryGetEdgePoints.
        var savedCount = RenderManagedEdges(drawing, sidecarData, lotNumber, definitions, removeExistingLines: true);
        RecordOperation(sidecarData, lotNumber, definitions, StringTable.cJN(), savedCount, options);
        // Automatic features are built from all temp lines in the drawing, including those just
        // rendered for this lot. That is why they run after rendering.
        if (options.AutomaticCreation)
        {
            var createdCount = DrawAutomaticFeatures(drawing, sidecarData, options);
            RecordAutomaticSummary(sidecarData, options, createdCount);
        }

        drawing.MarkDirty();

        // A zero count is reported as failure only after the JSON file, the sidecar records and
        // the drawing have already been changed; nothing is rolled back.
        if (savedCount <= 0)
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJn() + lotNumber + StringTable.aRH());
        }

        return AdjoiningParcelOperationResult.CreateSuccess(
            $"{StringTable.cJO()}{savedCount}{StringTable.cJo()}",
            savedCount);
    }

    public AdjoiningParcelOperationResult CreateAdjoiningFromPick(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        ScEntity pickedEntity,
        ScPoint pickPoint,
        string adjoiningParcel,
        bool titleCase)
    {
        // The pick must hit a polyline on the same layer that EnumerateNamedLotPolylines filters
        // on. Unlike that method, this check does not require the polyline to be closed.
        var motherLot = pickedEntity as ScPolyline;
        if (motherLot == null || !motherLot.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJP());
        }

        var lotNumber = GetLotNumber(motherLot);
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJp());
        }

        // The chosen edge is the segment with the smallest distance to the pick point, measured to
        // the closest point on each segment. A pick just past a vertex can therefore select either
        // neighbouring edge.
        var segmentIndex = FindNearestSegmentIndex(motherLot, pickPoint);
        if (segmentIndex < 0 || !motherLot.TryGetSegment(segmentIndex, out var segmentStart, out var segmentEnd))
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJQ());
        }

        // ConvertCase is applied once, so the line's extended data, the label and the sidecar
        // record all share the same casing.
        var parcelName = ConvertCase(adjoiningParcel, titleCase);
        EnsureBaseLayers(drawing);
        // The new line copies the lot edge exactly. MatchEdgeKey can therefore later map it back
        // to the same edge key through its exact-endpoint branch.
        var line = CreateTempLine(segmentStart, segmentEnd, parcelName, lotNumber);
        var label = CreateAdjoiningLabel(drawing, sidecarData, motherLot, line, parcelName, lotNumber);
        drawing.AddEntitiesWithUndo(new ArrayReadOnlyList<ScEntity>(new ScEntity[] { line, label }), StringTable.cJq());
        // Vertex numbers are one-based and the closing edge wraps. On a five-vertex lot,
        // segmentIndex 4 is recorded as from 5 to 1, and segmentIndex 2 as from 3 to 4.
        RecordSegmentAssignment(
            sidecarData,
            lotNumber,
            segmentIndex + 1,
            segmentIndex + 1 == motherLot.Vertices.Count ? 1 : segmentIndex + 2,
            parcelName,
            StringTable.cJR());
        return AdjoiningParcelOperationResult.CreateSuccess(StringTable.cJr(), 1);
    }

    public AdjoiningParcelOperationResult CreateAdjoiningAtPoint(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        ScPoint point,
        string adjoiningParcel,
        string lotNumber,
        bool titleCase)
    {
        // This variant needs an explicit lot number because a point identifies no edge. The marker
        // is a point entity, so the ScLine-based scans in this class never see it.
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return AdjoiningParcelOperationResult.CreateFailure(StringTable.cJS());
        }

        var parcelName = ConvertCase(adjoiningParcel, titleCase);
        // The label shows the name after StripLabelPrefix. The marker's extended data and the
        // sidecar keep the full converted name.
        var labelText = StripLabelPrefix(parcelName);
        EnsureBaseLayers(drawing);
        // The marker goes on the temp-line layer and carries the same two-item extended data that
        // CreateTempLineXData writes for lines.
        var marker = new ScPointEntity(point, StringTable.bvy(), StringTable.bHx(), StringTable.bHv(), -1f, null, 0d);
        marker.SetXData(CreateTempLineXData(parcelName, lotNumber));
        var textHeight = ResolveTextHeight(drawing, sidecarData);
        // The label is centred six text heights to the right of the point and three text heights
        // above it. With a text height of 2, a point at (100, 50) gets its label at (112, 56).
        var label = CreateLabelText(
            new ScPoint(point.PreciseX + textHeight * 6d, point.PreciseY + textHeight * 6d * 0.5, 0d),
            labelText,
            textHeight,
            0d,
            lotNumber);
        drawing.AddEntitiesWithUndo(new ArrayReadOnlyList<ScEntity>(new ScEntity[] { marker, label }), StringTable.cJs());

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.awC(),
            [StringTable.ciS()] = StringTable.cJT(),
            [StringTable.Clg()] = StringTable.cJt(),
            [StringTable.cS()] = lotNumber,
            [StringTable.bD()] = parcelName
        };
        // Coordinates are stored with the invariant culture so they parse back in any locale. The
        // message below uses the current culture's formatting.
        values[StringTable.cJU()] = point.PreciseX.ToString(CultureInfo.InvariantCulture);
        values[StringTable.cJu()] = point.PreciseY.ToString(CultureInfo.InvariantCulture);
        values[StringTable.bSH()] = StringTable.cJV();
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(sidecarData, StringTable.bw(), values, true);

        var message = StringTable.cJv() +
                      point.PreciseX.ToString() +
                      StringTable.iR() +
                      point.PreciseY.ToString() +
                      StringTable.Bbb();
        return AdjoiningParcelOperationResult.CreateSuccess(message, 1);
    }

    /// <summary>
    /// A null value becomes empty. Title casing lowercases first because TextInfo.ToTitleCase
    /// leaves words that are entirely upper case unchanged. For example, "OLD MILL ROAD" becomes
    /// "Old Mill Road", or "OLD MILL ROAD" again when titleCase is false. Both paths use the
    /// current culture, so results can differ between locales.
    /// </summary>
    public static string ConvertCase(string value, bool titleCase)
    {
        if (value == null)
        {
            value = string.Empty;
        }

        if (!titleCase)
        {
            return value.ToUpper(CultureInfo.CurrentCulture);
        }

        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Runs only the automatic feature pass, without touching adjoining assignments, and needs at
    /// least one of the three feature kinds; the easement and trimmer flags alone do not count.
    /// Unlike the automatic commit, it ignores AutomaticCreation and reports success even when
    /// nothing was created.
    /// </summary>
    public DrawRiverWorkflowResult DrawRiverFeatures(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        AdjoiningParcelAutomaticOptions options)
    {
        if (!(options.DrawRiver || options.DrawWaterBody || options.DrawRoad))
        {
            return DrawRiverWorkflowResult.CreateFailure(StringTable.cJW());
        }

        var createdCount = DrawAutomaticFeatures(drawing, sidecarData, options);
        RecordAutomaticSummary(sidecarData, options, createdCount);
        return DrawRiverWorkflowResult.CreateSuccess(StringTable.cJw(), createdCount);
    }

    /// <summary>
    /// Draws three bank lines parallel to a centreline supplied by the caller, plus an optional
    /// easement on the other side. No lot or temp line is involved.
    /// </summary>
    public DrawRiverWorkflowResult DrawRiverCentreline(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        IReadOnlyList<ScPoint> centreline,
        ScPoint sidePoint,
        bool createEasement,
        double easementWidth)
    {
        // At least two points are needed; with fewer there is no first segment for the side test
        // and no segment to offset.
        if (centreline.Count < 2)
        {
            return DrawRiverWorkflowResult.CreateFailure(StringTable.cJX());
        }

        EnsureAutomaticLayers(drawing);
        var drawingScale = ReadSettingDouble(sidecarData, StringTable.cp(), 1000d);
        var textSize = ReadSettingDouble(sidecarData, StringTable.bOr(), 2d);
        // Spacing is drawing scale times text size over 1000. With the defaults 1000 and 2 the
        // base is 2, so the lines lie 3, 6 and 9 units from the centreline. The 0.001 floor keeps
        // the spacing positive when a setting is zero or negative.
        var baseSpacing = Math.Max(drawingScale * textSize / 1000d, 0.001);
        var spacing = baseSpacing * 1.5;
        // Only the first centreline segment decides the side. A positive offset in
        // CreateOffsetPolyline goes to the left, and this flag is passed as the negate argument.
        // As a result the three lines land on the side away from sidePoint, and the easement,
        // negated the other way, lands on the sidePoint side.
        var leftOfCentreline = IsLeftOf(centreline[0], centreline[1], sidePoint);
        // The Random is created without a seed, so repeated runs on the same centreline can
        // produce different jitter.
        var random = new Random();
        var entities = new List<ScEntity>();
        for (var index = 1; index <= 3; index++)
        {
            // The densify spacing equals the offset here, so CreateOffsetPolyline uses a minimum
            // of one step per segment. Only segments longer than the offset are split.
            var riverLine = CreateOffsetPolyline(
                centreline,
                spacing * index,
                leftOfCentreline,
                StringTable.cJx(),
                StringTable.bHV(),
                StringTable.bHv(),
                spacing * index);
            if (riverLine != null)
            {
                // Interior vertices move by up to a quarter of the spacing on each axis; those
                // closer than the base spacing to their predecessor are skipped, and endpoints
                // stay fixed. SmoothGentleCorners then returns a new polyline, which is the one
                // kept.
                JitterVertices(riverLine, random, spacing / 2d, baseSpacing);
                entities.Add(SmoothGentleCorners(riverLine));
            }
        }

        if (createEasement)
        {
            // A width at or below zero is raised to 0.001 so the easement can still be built. The
            // label shows that raised value, while the sidecar record keeps the width as given.
            var easement = CreateOffsetPolyline(
                centreline,
                Math.Max(easementWidth, 0.001),
                !leftOfCentreline,
                StringTable.cJY(),
                StringTable.bhF(),
                StringTable.bhJ(),
                Math.Max(easementWidth, 0.001));
            if (easement != null)
            {
                // Line type scale grows with drawing scale: a scale of 1000 gives 4 and a scale of
                // 500 gives 2, with a floor of 0.01.
                easement.SetLineTypeScale((float)Math.Max(drawingScale / 1000d * 4d, 0.01));
                entities.Add(easement);
                entities.Add(CreateEasementLabel(easement, sidecarData, Math.Max(easementWidth, 0.001)));
            }
        }

        // The list is empty only when no offset could be built, for example when every centreline
        // segment has zero length.
        if (entities.Count == 0)
        {
            return DrawRiverWorkflowResult.CreateFailure(StringTable.cJy());
        }

        drawing.AddEntitiesWithUndo(entities, StringTable.cJZ());
        // Records the run with its point count, easement settings and the number of entities
        // added.
        SidecarStore.StoreValueSet(
            sidecarData,
            StringTable.CB(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] = StringTable.CB(),
                [StringTable.bUY()] = StringTable.cJz(),
                [StringTable.ciS()] = StringTable.CB(),
                [StringTable.Clq()] = StringTable.cjA(),
                [StringTable.Clg()] = StringTable.cja(),
                [StringTable.cjB()] = centreline.Count.ToString(CultureInfo.InvariantCulture),
                [StringTable.cjb()] = createEasement.ToString().ToLowerInvariant(),
                [StringTable.cjC()] = easementWidth.ToString(CultureInfo.InvariantCulture),
                [StringTable.ChO()] = entities.Count.ToString(CultureInfo.InvariantCulture),
                [StringTable.bSH()] = StringTable.cjc(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
            },
            true);
        return DrawRiverWorkflowResult.CreateSuccess(StringTable.cjD(), entities.Count);
    }

    /// <summary>
    /// Shared by the automatic commit and DrawRiverFeatures. Steps run in this order: read temp
    /// lines, remove earlier generated features of the enabled kinds, build new ones, optionally
    /// trim them, add them in one undo step, then write counts to the sidecar.
    /// </summary>
    private int DrawAutomaticFeatures(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        AdjoiningParcelAutomaticOptions options)
    {
        EnsureAutomaticLayers(drawing);
        // Every temp line in the drawing with readable extended data takes part, for every lot.
        // Lines with another application name, or with fewer than two string items, are dropped.
        // Road width is parsed once per line from its parcel text, falling back to
        // RoadRightOfWayWidth.
        var tempLines = drawing.Entities
            .OfType<ScLine>()
            .Where(IsTempLine)
            .Select(line => (Line: line, Data: ReadTempLineData(line)))
            .Where(item => item.Data.HasValue)
            .Select(item => new AutomaticTempLineData(
                item.Line,
                item.Data!.Value.Parcel,
                item.Data.Value.LotNumber,
                item.Line.Start,
                item.Line.End,
                ParseRoadWidth(item.Data.Value.Parcel, options.RoadRightOfWayWidth)))
            .ToList();

        var drawRiver = options.DrawRiver;
        var drawWaterBody = options.DrawWaterBody;
        var drawRoad = options.DrawRoad;
        // Easement flags only count when their feature kind is drawn. Old easements are cleared
        // whenever a new one will be made or the trimmer will run, so earlier easements do not
        // stay beside the new ones.
        var createRiverEasement = drawRiver && options.CreateRiverEasement;
        var createWaterBodyEasement = drawWaterBody && options.CreateWaterBodyEasement;
        var clearEasements = createRiverEasement | createWaterBodyEasement || options.RunEasementTrimmer;
        // Removal happens before creation, so nothing built in this call is removed by it. ScLine
        // entities on the edge layer survive because only polylines there count as generated.
        RemoveGeneratedFeatures(drawing, drawRiver, drawWaterBody, drawRoad, clearEasements);

        var created = new List<ScEntity>();
        // The text height comes from an existing label on the label layer when one exists, so
        // river bank offsets follow the labels already drawn rather than the settings.
        var textHeight = ResolveTextHeight(drawing, sidecarData);
        var drawingScale = ReadSettingDouble(sidecarData, StringTable.cp(), 1000d);
        if (drawRiver)
        {
            // The description tests are independent. A temp line whose text satisfies both the
            // river test and the road test feeds both feature kinds.
            created.AddRange(CreateRiverFeatures(
                drawing,
                sidecarData,
                tempLines.Where(tempLine => IsRiverDescription(tempLine.Description)),
                createRiverEasement,
                options.RiverEasementWidth,
                drawingScale,
                textHeight));
        }

        if (drawWaterBody)
        {
            created.AddRange(CreateWaterBodyFeatures(
                drawing,
                sidecarData,
                tempLines.Where(tempLine => IsWaterBodyDescription(tempLine.Description)),
                createWaterBodyEasement,
                options.WaterBodyEasementWidth,
                drawingScale));
        }

        // Roads produce only an edge line, and only when CreateRoadEdge is set. DrawRoad alone
        // still clears old edge polylines above without drawing new ones.
        if (drawRoad && options.CreateRoadEdge)
        {
            created.AddRange(CreateRoadEdges(
                drawing,
                tempLines.Where(tempLine => IsRoadDescription(tempLine.Description)),
                drawingScale));
        }

        var trimmedCount = 0;
        // The | operators bind tighter than &&, so trimming runs when the trimmer option is set
        // and any feature kind is enabled. Only entities created in this call are trimmed, before
        // they are added.
        if (options.RunEasementTrimmer && drawRiver | drawWaterBody | drawRoad)
        {
            trimmedCount = TrimEasements(drawing, created);
        }

        // When nothing was created no undo step is added; the removals above still stand.
        if (created.Count > 0)
        {
            drawing.AddEntitiesWithUndo(created, StringTable.cjd());
            drawing.MarkDirty();
        }

        // The counters are stored on every run, including runs that created nothing.
        SidecarStore.StoreValueSet(
            sidecarData,
            StringTable.bw(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.cjE()] = created.Count.ToString(CultureInfo.InvariantCulture),
                [StringTable.cje()] = trimmedCount.ToString(CultureInfo.InvariantCulture),
                [StringTable.cjF()] = created.Count > 0 ? StringTable.cjG() : StringTable.cjf()
            },
            true);
        return created.Count;
    }

    /// <summary>
    /// Walks the list backwards so that RemoveAt does not shift entries not yet visited. Only
    /// polylines on the easement layer are considered. An easement lying fully outside is removed
    /// from the list; one partly inside is replaced by its longest inside run. Either case adds one
    /// to the count. With no closed boundary in the drawing it returns 0 and changes nothing.
    /// </summary>
    private static int TrimEasements(CadDrawing drawing, List<ScEntity> entities)
    {
        var boundary = FindTrimBoundary(drawing);
        if (boundary == null)
        {
            return 0;
        }

        var trimmedCount = 0;
        for (var index = entities.Count - 1; index >= 0; index--)
        {
            if (entities[index] is ScPolyline easement &&
                easement.LayerName.Equals(StringTable.cJY(), StringComparison.OrdinalIgnoreCase) &&
                TryTrimToBoundary(easement, boundary, out var trimmed))
            {
                trimmedCount++;
                if (trimmed == null)
                {
                    entities.RemoveAt(index);
                }
                else
                {
                    entities[index] = trimmed;
                }
            }
        }

        return trimmedCount;
    }

    /// <summary>
    /// Prefers the first closed polyline with at least three vertices on the layer checked first.
    /// Otherwise it takes the first such polyline on the layer EnumerateNamedLotPolylines filters
    /// on. When several lots exist, only the first one found is used.
    /// </summary>
    private static ScPolyline? FindTrimBoundary(CadDrawing drawing)
    {
        var boundary = drawing.Entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && !(polyline.Vertices.Count < 3))
            .FirstOrDefault(polyline => polyline.LayerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase));
        if (boundary == null)
        {
            boundary = drawing.Entities
                .OfType<ScPolyline>()
                .Where(polyline => polyline.IsClosed && !(polyline.Vertices.Count < 3))
                .FirstOrDefault(polyline => polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase));
        }

        return boundary;
    }

    /// <summary>
    /// Cuts the source at every crossing with the boundary, tests the midpoint of each piece for
    /// containment, and keeps the longest run of consecutive inside pieces. Example: an easement
    /// from (0,0) to (10,0) against a square spanning 2 to 8 splits at x=2 and x=8. The pieces 0–2
    /// and 8–10 are outside, so the result is (2,0)-(8,0). False means leave the source as is; true
    /// with a null result means drop it.
    /// </summary>
    private static bool TryTrimToBoundary(ScPolyline source, ScPolyline boundary, out ScPolyline? trimmed)
    {
        trimmed = null;
        if (source.Vertices.Count < 2)
        {
            return false;
        }

        // Each segment contributes its start vertex at t=0 and each crossing at its parameter
        // along the segment. The final vertex is added once after the loop, at t=1 of the last
        // segment.
        var splitPoints = new List<TrimSplitPoint>();
        for (var segmentIndex = 0; segmentIndex < source.Vertices.Count - 1; segmentIndex++)
        {
            var start = source.Vertices[segmentIndex];
            var end = source.Vertices[segmentIndex + 1];
            splitPoints.Add(new TrimSplitPoint(segmentIndex, 0d, start));
            for (var boundaryIndex = 0; boundaryIndex < boundary.SegmentCount; boundaryIndex++)
            {
                if (boundary.TryGetSegment(boundaryIndex, out var boundaryStart, out var boundaryEnd) &&
                    TryIntersectSegments(start, end, boundaryStart, boundaryEnd, out var intersection, out var t))
                {
                    splitPoints.Add(new TrimSplitPoint(segmentIndex, Math.Clamp(t, 0d, 1d), intersection));
                }
            }
        }

        splitPoints.Add(new TrimSplitPoint(source.Vertices.Count - 2, 1d, source.Vertices[source.Vertices.Count - 1]));
        // Sorting by segment and then by t puts the points in travel order. DistinctBy on the
        // rounded coordinates then drops a crossing that falls exactly on a vertex, keeping
        // whichever occurrence comes first.
        splitPoints = splitPoints
            .OrderBy(point => point.SegmentIndex)
            .ThenBy(point => point.T)
            .DistinctBy(FormatPointKey)
            .ToList();

        var bestRun = new List<ScPoint>();
        var bestLength = 0d;
        var currentRun = new List<ScPoint>();
        var currentLength = 0d;
        var anyOutside = false;
        // Pieces shorter than 1e-7 are skipped without ending the current run. An outside piece
        // closes the run, which replaces bestRun only if it is longer and holds at least two
        // points.
        for (var index = 0; index < splitPoints.Count - 1; index++)
        {
            var first = splitPoints[index].Point;
            var second = splitPoints[index + 1].Point;
            if (ScPoint.PreciseDistance(first, second) > 1e-07)
            {
                var midpoint = new ScPoint((first.PreciseX + second.PreciseX) / 2d, (first.PreciseY + second.PreciseY) / 2d, 0d);
                if (!LotInfoBuilder.PolygonContainsPoint(boundary, midpoint))
                {
                    anyOutside = true;
                    if (currentLength > bestLength && currentRun.Count >= 2)
                    {
                        bestLength = currentLength;
                        bestRun = currentRun.ToList();
                    }

                    currentRun.Clear();
                    currentLength = 0d;
                }
                else
                {
                    // The first point of a piece is added only when it differs from the run's last
                    // point, so consecutive inside pieces join without duplicate vertices.
                    if (currentRun.Count == 0 || ScPoint.PreciseDistance(currentRun[currentRun.Count - 1], first) > 1e-06)
                    {
                        currentRun.Add(first);
                    }

                    currentRun.Add(second);
                    currentLength += ScPoint.PreciseDistance(first, second);
                }
            }
        }

        // The last run is compared after the loop because a run that reaches the end of the source
        // is never closed by an outside piece.
        if (currentLength > bestLength && currentRun.Count >= 2)
        {
            bestRun = currentRun.ToList();
        }

        // No outside piece and no inside run means every piece was degenerate, so the source stays
        // unchanged and is not counted. When every piece is inside, bestRun is the whole line and
        // its copy still counts as trimmed.
        if (!anyOutside && bestRun.Count == 0)
        {
            return false;
        }

        // Outside pieces exist but no inside run of two points survived, so the whole easement
        // lies outside and the caller drops it.
        if (bestRun.Count < 2)
        {
            return true;
        }

        trimmed = CopyWithVertices(source, RemoveConsecutiveDuplicates(bestRun));
        return true;
    }

    /// <summary>
    /// Rounds to nine decimals so points that differ only by floating noise share a key.
    /// Coordinates are formatted with the current culture and joined with the StringTable.BBj()
    /// text; the key is only compared within one call.
    /// </summary>
    private static string FormatPointKey(TrimSplitPoint point)
    {
        return Math.Round(point.Point.PreciseX, 9).ToString() +
               StringTable.BBj() +
               Math.Round(point.Point.PreciseY, 9).ToString();
    }

    /// <summary>
    /// Solves firstStart + t·firstDelta = secondStart + u·secondDelta with 2D cross products.
    /// Parallel or collinear pairs return false even when they overlap. Parameters up to 1e-7
    /// beyond 0 or 1 still count, so touching at an endpoint is a hit. For the diagonals of a unit
    /// square, t along the first segment is 0.5 at (0.5, 0.5).
    /// </summary>
    private static bool TryIntersectSegments(
        ScPoint firstStart,
        ScPoint firstEnd,
        ScPoint secondStart,
        ScPoint secondEnd,
        out ScPoint intersection,
        out double t)
    {
        intersection = default;
        t = 0d;
        var firstDx = firstEnd.PreciseX - firstStart.PreciseX;
        var firstDy = firstEnd.PreciseY - firstStart.PreciseY;
        var secondDx = secondEnd.PreciseX - secondStart.PreciseX;
        var secondDy = secondEnd.PreciseY - secondStart.PreciseY;
        var denominator = firstDx * secondDy - firstDy * secondDx;
        if (Math.Abs(denominator) <= 1e-12)
        {
            return false;
        }

        var offsetX = secondStart.PreciseX - firstStart.PreciseX;
        var offsetY = secondStart.PreciseY - firstStart.PreciseY;
        var firstT = (offsetX * secondDy - offsetY * secondDx) / denominator;
        var secondT = (offsetX * firstDy - offsetY * firstDx) / denominator;
        if (firstT < -1e-07 || firstT > 1.0000001 || secondT < -1e-07 || secondT > 1.0000001)
        {
            return false;
        }

        t = firstT;
        intersection = new ScPoint(firstStart.PreciseX + firstT * firstDx, firstStart.PreciseY + firstT * firstDy, 0d);
        return true;
    }

    /// <summary>
    /// Returns how many definitions ended with a named line and a label, or 0 without changes when
    /// the lot is not in the drawing. The lot's labels are always removed first. Labels are then
    /// recreated only for edges that have a name in definitions.
    /// </summary>
    private int RenderManagedEdges(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        string lotNumber,
        IReadOnlyList<AdjoiningParcel> definitions,
        bool removeExistingLines)
    {
        var motherLot = FindLot(drawing, lotNumber);
        if (motherLot == null)
        {
            return 0;
        }

        EnsureBaseLayers(drawing);
        if (removeExistingLines)
        {
            RemoveTempLinesForLot(drawing, lotNumber);
        }

        RemoveLabelsForLot(drawing, lotNumber);
        // Existing lines are collected after the optional removal, so in the automatic path the
        // dictionary is empty and every named edge gets a new line.
        var existingLines = GetAdjoiningTempLineEntities(drawing, motherLot, lotNumber);
        var created = new List<ScEntity>();
        var savedCount = 0;
        foreach (var definition in definitions)
        {
            var parcelName = definition.AdjoiningParcel?.Trim() ?? string.Empty;
            // The key has the format MatchEdgeKey produces, so From and To must be plain one-based
            // numbers such as "3" and "4". A value formatted differently, such as "03", finds no
            // existing line; if it is named, it gets a new line from its parsed vertex numbers.
            var edgeKey = definition.From + StringTable.BBk() + definition.To;
            if (existingLines.TryGetValue(edgeKey, out var existingLine))
            {
                // A blank name on an edge that already has a line removes that line; this is how
                // an assignment is cleared.
                if (string.IsNullOrWhiteSpace(parcelName))
                {
                    drawing.RemoveEntity(existingLine);
                }
                else
                {
                    // The existing line keeps its geometry and only its extended data is
                    // rewritten. Only the new label goes into the batch, because the line is
                    // already in the drawing.
                    existingLine.SetXData(CreateTempLineXData(parcelName, lotNumber));
                    var label = CreateAdjoiningLabel(drawing, sidecarData, motherLot, existingLine, parcelName, lotNumber);
                    created.Add(label);
                    savedCount++;
                }
            }
            else if (!string.IsNullOrWhiteSpace(parcelName) &&
                     TryGetEdgePoints(motherLot, definition.From, definition.To, out var start, out var end))
            {
                // Reached only when the edge has no line, the name is non-blank and the vertex
                // numbers resolve. Definitions that fail these tests are skipped silently and not
                // counted.
                var line = CreateTempLine(start, end, parcelName, lotNumber);
                var label = CreateAdjoiningLabel(drawing, sidecarData, motherLot, line, parcelName, lotNumber);
                created.Add(line);
                created.Add(label);
                savedCount++;
            }
        }

        if (created.Count > 0)
        {
            // New lines and labels are added together in one undo step; the RemoveEntity calls
            // above are separate.
            drawing.AddEntitiesWithUndo(created, StringTable.cjg());
        }

        return savedCount;
    }

    /// <summary>
    /// The line goes on the layer IsTempLine tests and carries the extended data ReadTempLineData
    /// expects, so later scans can find it and map it back to its lot.
    /// </summary>
    private static ScLine CreateTempLine(ScPoint start, ScPoint end, string parcelName, string lotNumber)
    {
        var line = new ScLine(start, end, StringTable.bvy(), StringTable.bHx(), StringTable.bHv(), -1f);
        line.SetXData(CreateTempLineXData(parcelName, lotNumber));
        return line;
    }

    /// <summary>
    /// Item order matters: ReadTempLineData takes the first string item as the parcel name and the
    /// second as the lot number. Nulls become empty strings so both items always exist.
    /// </summary>
    private static CadXData CreateTempLineXData(string parcelName, string lotNumber)
    {
        return new CadXData
        {
            ApplicationName = StringTable.bLc(),
            Items = new List<CadXDataItem>
            {
                CadXDataItem.FromString(parcelName ?? string.Empty),
                CadXDataItem.FromString(lotNumber ?? string.Empty)
            }
        };
    }

    /// <summary>
    /// Places the label six text heights from the edge midpoint, on the side away from the lot,
    /// rotated along the edge but kept readable. Example: for an edge from (0,0) to (10,0) on a lot
    /// lying above it, with text height 1, the label sits at (5,-6) with rotation 0.
    /// </summary>
    private ScDText CreateAdjoiningLabel(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        ScPolyline motherLot,
        ScLine line,
        string parcelName,
        string lotNumber)
    {
        var textHeight = ResolveTextHeight(drawing, sidecarData);
        var midpoint = new ScPoint(
            (line.Start.PreciseX + line.End.PreciseX) / 2d,
            (line.Start.PreciseY + line.End.PreciseY) / 2d,
            0d);
        var dx = line.End.PreciseX - line.Start.PreciseX;
        var dy = line.End.PreciseY - line.Start.PreciseY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length line is treated as horizontal, so the normal and the rotation stay defined
        // instead of dividing by zero.
        if (length <= 1e-09)
        {
            length = 1d;
            dx = 1d;
            dy = 0d;
        }

        var normalX = -dy / length;
        var normalY = dx / length;
        var (offsetX, offsetY) = ResolveOutwardNormal(motherLot, midpoint, normalX, normalY);
        var position = new ScPoint(
            midpoint.PreciseX + offsetX * textHeight * 6d,
            midpoint.PreciseY + offsetY * textHeight * 6d,
            0d);
        var rotation = Math.Atan2(dy, dx);
        // Angles beyond ±90° are turned by 180° so text never reads upside down. An edge drawn
        // right to left, at 180°, becomes 360°, which displays as 0°.
        if (rotation > Math.PI / 2d || rotation < -Math.PI / 2d)
        {
            rotation += Math.PI;
        }

        return CreateLabelText(position, parcelName, textHeight, rotation, lotNumber);
    }

    /// <summary>
    /// Labels carry the lot number as extended data under their own application name, which is what
    /// RemoveLabelsForLot filters on. Height has a floor of 0.001, and rotation is converted from
    /// radians to degrees.
    /// </summary>
    private static ScDText CreateLabelText(ScPoint position, string text, double height, double rotation, string lotNumber)
    {
        var label = new ScDText(
            position,
            text,
            (float)Math.Max(height, 0.001),
            StringTable.bbI(),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f,
            null);
        label.SetRotationDegrees((float)(rotation * 180d / Math.PI));
        label.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
        label.SetXData(new CadXData
        {
            ApplicationName = StringTable.cim(),
            Items = new List<CadXDataItem> { CadXDataItem.FromString(lotNumber ?? string.Empty) }
        });
        return label;
    }

    /// <summary>
    /// Reuses the height of the first text on the label layer so that new labels match existing
    /// ones. Only when no such text exists does it compute the setting times drawing scale over
    /// 1000; for example, 2.5 at scale 500 gives 1.25.
    /// </summary>
    private double ResolveTextHeight(CadDrawing drawing, CadNodSidecarData sidecarData)
    {
        var existingLabel = drawing.Entities
            .OfType<ScText>()
            .FirstOrDefault(text => text.LayerName.Equals(StringTable.bbI(), StringComparison.OrdinalIgnoreCase));
        if (existingLabel != null)
        {
            return existingLabel.Height;
        }

        var drawingScale = ReadSettingDouble(sidecarData, StringTable.cp(), 1000d);
        return Math.Max(ReadSettingDouble(sidecarData, StringTable.bnv(), 2d) * drawingScale / 1000d, 0.001);
    }

    /// <summary>
    /// Probes one unit to each side of the edge midpoint and returns the normal pointing to the
    /// side that lies outside the lot. When both probes or neither are inside, as on a part of the
    /// lot narrower than two units, the given normal is returned unchanged.
    /// </summary>
    private static (double X, double Y) ResolveOutwardNormal(ScPolyline motherLot, ScPoint midpoint, double normalX, double normalY)
    {
        var positive = new ScPoint(midpoint.PreciseX + normalX, midpoint.PreciseY + normalY, 0d);
        var negative = new ScPoint(midpoint.PreciseX - normalX, midpoint.PreciseY - normalY, 0d);
        var positiveInside = LotInfoBuilder.PolygonContainsPoint(motherLot, positive);
        var negativeInside = LotInfoBuilder.PolygonContainsPoint(motherLot, negative);
        if (!positiveInside & negativeInside)
        {
            return (normalX, normalY);
        }

        if (positiveInside && !negativeInside)
        {
            return (-normalX, -normalY);
        }

        return (normalX, normalY);
    }

    /// <summary>
    /// Returns -1 when the polyline yields no segment. On a tie the earlier segment is kept,
    /// because only a strictly smaller distance replaces the best.
    /// </summary>
    private static int FindNearestSegmentIndex(ScPolyline polyline, ScPoint point)
    {
        var bestDistance = double.MaxValue;
        var bestIndex = -1;
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (polyline.TryGetSegment(index, out var start, out var end))
            {
                var distance = DistanceToSegment(point, start, end);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = index;
                }
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to [0,1], so past an end the
    /// distance is measured to that endpoint. Point (5,3) against segment (0,0)-(10,0) gives t=0.5
    /// and distance 3; point (12,0) clamps to t=1 and gives distance 2. A segment shorter than 1e-6
    /// is treated as its start point.
    /// </summary>
    private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 1e-12)
        {
            return ScPoint.PreciseDistance(point, start);
        }

        var t = ((point.PreciseX - start.PreciseX) * dx + (point.PreciseY - start.PreciseY) * dy) / lengthSquared;
        t = Math.Clamp(t, 0d, 1d);
        var projection = new ScPoint(start.PreciseX + dx * t, start.PreciseY + dy * t, 0d);
        return ScPoint.PreciseDistance(point, projection);
    }

    /// <summary>
    /// Converts one-based vertex numbers to indices. On a four-vertex lot, "4" to "1" yields
    /// vertices 3 and 0, the closing edge. Non-numeric or out-of-range numbers return false.
    /// Adjacency is not checked, so "1" to "3" yields a diagonal.
    /// </summary>
    private static bool TryGetEdgePoints(ScPolyline motherLot, string from, string to, out ScPoint start, out ScPoint end)
    {
        start = default;
        end = default;
        if (!int.TryParse(from, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fromVertex) ||
            !int.TryParse(to, NumberStyles.Integer, CultureInfo.InvariantCulture, out var toVertex))
        {
            return false;
        }

        var startIndex = fromVertex - 1;
        var endIndex = toVertex == 1 && fromVertex > 1 ? 0 : toVertex - 1;
        if (startIndex < 0 || startIndex >= motherLot.Vertices.Count || endIndex < 0 || endIndex >= motherLot.Vertices.Count)
        {
            return false;
        }

        start = motherLot.Vertices[startIndex];
        end = motherLot.Vertices[endIndex];
        return true;
    }

    /// <summary>
    /// Maps edge keys to parcel names for every temp line of the lot that lies on one of its edges;
    /// lines off the edges are ignored. When two lines map to the same edge, the one found later in
    /// Entities wins.
    /// </summary>
    private static Dictionary<string, string> GetAdjoiningTempLines(CadDrawing drawing, ScPolyline motherLot, string lotNumber)
    {
        var assignments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in drawing.Entities.OfType<ScLine>().Where(IsTempLine))
        {
            var data = ReadTempLineData(line);
            if (data.HasValue)
            {
                var value = data.GetValueOrDefault();
                if (LotNumbersMatch(value.LotNumber, lotNumber))
                {
                    var edgeKey = MatchEdgeKey(motherLot, line);
                    if (!string.IsNullOrWhiteSpace(edgeKey))
                    {
                        assignments[edgeKey] = value.Parcel;
                    }
                }
            }
        }

        return assignments;
    }

    /// <summary>
    /// Same scan as GetAdjoiningTempLines but keeps the line entities, so RenderManagedEdges can
    /// update or remove them. The two scans must stay in step so that names and lines map to the
    /// same keys.
    /// </summary>
    private static Dictionary<string, ScLine> GetAdjoiningTempLineEntities(CadDrawing drawing, ScPolyline motherLot, string lotNumber)
    {
        var lines = new Dictionary<string, ScLine>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in drawing.Entities.OfType<ScLine>().Where(IsTempLine))
        {
            var data = ReadTempLineData(line);
            if (data.HasValue)
            {
                var value = data.GetValueOrDefault();
                if (LotNumbersMatch(value.LotNumber, lotNumber))
                {
                    var edgeKey = MatchEdgeKey(motherLot, line);
                    if (!string.IsNullOrWhiteSpace(edgeKey))
                    {
                        lines[edgeKey] = line;
                    }
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Returns the key of the first edge whose endpoints match the line's endpoints within 0.05 on
    /// each axis, in either direction. Otherwise, among edges the line lies along, with its
    /// midpoint and both ends within 0.05, the lowest score wins. Returns empty when no edge
    /// qualifies. The last edge wraps, giving a key from 5 to 1 on a five-vertex lot.
    /// </summary>
    private static string MatchEdgeKey(ScPolyline motherLot, ScLine line)
    {
        var start = line.Start;
        var end = line.End;
        var midpoint = new ScPoint((start.PreciseX + end.PreciseX) / 2d, (start.PreciseY + end.PreciseY) / 2d, 0d);
        var bestKey = string.Empty;
        var bestScore = double.MaxValue;
        for (var index = 0; index < motherLot.SegmentCount; index++)
        {
            if (motherLot.TryGetSegment(index, out var segmentStart, out var segmentEnd))
            {
                var fromVertex = index + 1;
                var toVertex = index + 1 >= motherLot.Vertices.Count ? 1 : index + 2;
                if (PointsNear(start, segmentStart) && PointsNear(end, segmentEnd) ||
                    PointsNear(start, segmentEnd) && PointsNear(end, segmentStart))
                {
                    return $"{fromVertex}{StringTable.BBk()}{toVertex}";
                }

                var midpointDistance = DistanceToSegment(midpoint, segmentStart, segmentEnd);
                var startDistance = DistanceToSegment(start, segmentStart, segmentEnd);
                var endDistance = DistanceToSegment(end, segmentStart, segmentEnd);
                var endpointDistance = startDistance + endDistance;
                var directionMismatch = SegmentDirectionMismatch(start, end, segmentStart, segmentEnd);
                var segmentLength = ScPoint.PreciseDistance(segmentStart, segmentEnd);
                var lineLength = ScPoint.PreciseDistance(start, end);
                // The score counts midpoint distance in full, endpoint distances at 0.15, and
                // direction mismatch times the longer length. A parallel line whose midpoint and
                // ends are all 0.02 off scores 0.02 + 0.04×0.15 = 0.026. Any tilt adds its
                // mismatch times that length.
                var score = midpointDistance + endpointDistance * 0.15 + directionMismatch * Math.Max(lineLength, segmentLength);
                if (midpointDistance <= 0.05 && startDistance <= 0.05 && endDistance <= 0.05 && score < bestScore)
                {
                    bestScore = score;
                    bestKey = $"{fromVertex}{StringTable.BBk()}{toVertex}";
                }
            }
        }

        return bestKey;
    }

    /// <summary>
    /// Returns 1 − |cos| of the angle between the two directions. The result is 0 for parallel or
    /// opposite segments, so direction of travel does not matter, and 1 for perpendicular ones. A
    /// degenerate segment counts as fully mismatched. A limit of 0.01, as used elsewhere, allows
    /// about 8 degrees.
    /// </summary>
    private static double SegmentDirectionMismatch(ScPoint firstStart, ScPoint firstEnd, ScPoint secondStart, ScPoint secondEnd)
    {
        var firstDx = firstEnd.PreciseX - firstStart.PreciseX;
        var firstDy = firstEnd.PreciseY - firstStart.PreciseY;
        var secondDx = secondEnd.PreciseX - secondStart.PreciseX;
        var secondDy = secondEnd.PreciseY - secondStart.PreciseY;
        var firstLength = Math.Sqrt(firstDx * firstDx + firstDy * firstDy);
        var secondLength = Math.Sqrt(secondDx * secondDx + secondDy * secondDy);
        if (firstLength <= 1e-09 || secondLength <= 1e-09)
        {
            return 1d;
        }

        var cosine = firstDx / firstLength * (secondDx / secondLength) + firstDy / firstLength * (secondDy / secondLength);
        return 1d - Math.Abs(cosine);
    }

    /// <summary>
    /// Uses a per-axis window of 0.05, looser than the 0.001 of PointsCoincide; it is used only
    /// when matching lines to lot edges.
    /// </summary>
    private static bool PointsNear(ScPoint first, ScPoint second)
    {
        return Math.Abs(first.PreciseX - second.PreciseX) < 0.05 && Math.Abs(first.PreciseY - second.PreciseY) < 0.05;
    }

    /// <summary>
    /// Reads back what CreateTempLineXData writes. A line with another application name, or with
    /// fewer than two items of code 1000, gives null. Any extra string items are ignored.
    /// </summary>
    private static (string Parcel, string LotNumber)? ReadTempLineData(ScLine line)
    {
        if (!line.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var values = line.XData.Items
            .Where(item => item.Code == 1000)
            .Select(item => item.StringValue ?? string.Empty)
            .ToList();
        if (values.Count < 2)
        {
            return null;
        }

        return (values[0], values[1]);
    }

    /// <summary>
    /// Keys are built in the same format as MatchEdgeKey, so assignments found there line up with
    /// these entries. The closing edge runs from the last vertex back to 1.
    /// </summary>
    private static IReadOnlyList<AdjoiningParcel> BuildDefinitions(ScPolyline motherLot, IReadOnlyDictionary<string, string> assignments)
    {
        var definitions = new List<AdjoiningParcel>();
        for (var index = 0; index < motherLot.Vertices.Count; index++)
        {
            var fromVertex = index + 1;
            var toVertex = index + 1 >= motherLot.Vertices.Count ? 1 : index + 2;
            var edgeKey = $"{fromVertex}{StringTable.BBk()}{toVertex}";
            definitions.Add(new AdjoiningParcel
            {
                From = fromVertex.ToString(CultureInfo.InvariantCulture),
                To = toVertex.ToString(CultureInfo.InvariantCulture),
                AdjoiningParcel = assignments.TryGetValue(edgeKey, out var parcelName) ? parcelName : string.Empty
            });
        }

        return definitions;
    }

    /// <summary>
    /// The file is a JSON object keyed by lot number; each value is a list of
    /// From/To/AdjoiningParcel records, and property names are matched ignoring case. A missing
    /// path, missing file or missing lot returns false with no error. Only exceptions, such as
    /// invalid JSON, set loadError. Null fields become empty strings.
    /// </summary>
    private static bool TryLoadManagedEdges(
        string lotNumber,
        string? jsonPath,
        out IReadOnlyList<AdjoiningParcel> definitions,
        out string loadError)
    {
        definitions = Array.Empty<AdjoiningParcel>();
        loadError = string.Empty;
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
        {
            return false;
        }

        try
        {
            var records = JsonSerializer.Deserialize<Dictionary<string, List<AdjoiningRecordDto>>>(
                File.ReadAllText(jsonPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (records == null || !records.TryGetValue(lotNumber, out var lotRecords))
            {
                return false;
            }

            var loaded = new List<AdjoiningParcel>();
            loaded.AddRange(lotRecords.Select(record => new AdjoiningParcel
            {
                From = record.From ?? string.Empty,
                To = record.To ?? string.Empty,
                AdjoiningParcel = record.AdjoiningParcel ?? string.Empty
            }));
            definitions = new ListReadOnlyWrapper<AdjoiningParcel>(loaded);
            return true;
        }
        catch (Exception exception)
        {
            loadError = StringTable.cjH() + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Read-modify-write of one file: entries for other lots are kept and this lot's list is
    /// replaced entirely. A file that cannot be read or parsed is treated as empty, so its other
    /// entries are not carried over. Returns silently when there is no path.
    /// </summary>
    private static void WriteManagedEdgeJsonReport(string lotNumber, IReadOnlyList<AdjoiningParcel> definitions, string? jsonPath)
    {
        if (string.IsNullOrWhiteSpace(jsonPath))
        {
            return;
        }

        // The folder is created first so the write cannot fail on a missing directory. The path
        // always comes from CreateGraphJsonPath, which guarantees a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
        var records = new Dictionary<string, List<AdjoiningRecordDto>>();
        if (File.Exists(jsonPath))
        {
            try
            {
                var json = File.ReadAllText(jsonPath);
                var options = new JsonSerializerOptions();
                options.PropertyNameCaseInsensitive = true;
                records = JsonSerializer.Deserialize<Dictionary<string, List<AdjoiningRecordDto>>>(json, options)
                          ?? new Dictionary<string, List<AdjoiningRecordDto>>();
            }
            catch
            {
                records = new Dictionary<string, List<AdjoiningRecordDto>>();
            }
        }

        records[lotNumber] = definitions
            .Select(definition => new AdjoiningRecordDto
            {
                From = definition.From,
                To = definition.To,
                AdjoiningParcel = definition.AdjoiningParcel
            })
            .ToList();
        // The lot number is written as the key exactly as given. TryLoadManagedEdges looks it up
        // exactly too, so later reads must use the same casing.
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Places the JSON file in the drawing's folder under the fixed name from StringTable.cjh(). A
    /// blank path, or a bare file name with no folder, gives null, which makes both load and write
    /// do nothing.
    /// </summary>
    private static string? CreateGraphJsonPath(string drawingPath)
    {
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(drawingPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            return Path.Combine(directory, StringTable.cjh());
        }

        return null;
    }

    /// <summary>
    /// Removes every temp line tagged with this lot, whether or not it still lies on a lot edge.
    /// ToList runs before the loop so Entities is not enumerated while it changes.
    /// </summary>
    private static void RemoveTempLinesForLot(CadDrawing drawing, string lotNumber)
    {
        var lines = drawing.Entities
            .OfType<ScLine>()
            .Where(IsTempLine)
            .Where(line => ReadTempLineData(line) is { } data && LotNumbersMatch(data.LotNumber, lotNumber))
            .ToList();
        foreach (var line in lines)
        {
            drawing.RemoveEntity(line);
        }
    }

    /// <summary>
    /// Only text on the label layer whose extended data has the label application name and a string
    /// item matching the lot counts as this lot's label.
    /// </summary>
    private static void RemoveLabelsForLot(CadDrawing drawing, string lotNumber)
    {
        var labels = drawing.Entities
            .OfType<ScText>()
            .Where(text => text.LayerName.Equals(StringTable.bbI(), StringComparison.OrdinalIgnoreCase))
            .Where(text => text.XData.ApplicationName.Equals(StringTable.cim(), StringComparison.OrdinalIgnoreCase))
            .Where(text => text.XData.Items.Any(item =>
                item.Code == 1000 && LotNumbersMatch(item.StringValue ?? string.Empty, lotNumber)))
            .ToList();
        foreach (var label in labels)
        {
            drawing.RemoveEntity(label);
        }
    }

    /// <summary>
    /// Removes all text on the label layer regardless of lot or extended data. This includes labels
    /// of other lots and labels made by CreateAdjoiningAtPoint.
    /// </summary>
    private static void RemoveAdjoiningLabels(CadDrawing drawing)
    {
        var labels = drawing.Entities
            .OfType<ScText>()
            .Where(text => text.LayerName.Equals(StringTable.bbI(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var label in labels)
        {
            drawing.RemoveEntity(label);
        }
    }

    /// <summary>
    /// Tests the layer only; the extended data is checked separately by ReadTempLineData.
    /// </summary>
    private static bool IsTempLine(ScLine line)
    {
        return line.LayerName.Equals(StringTable.bvy(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// FirstOrDefault on a value tuple yields the default tuple when nothing matches. Its Polyline
    /// is null, so callers get null rather than an exception.
    /// </summary>
    private static ScPolyline? FindLot(CadDrawing drawing, string lotNumber)
    {
        return EnumerateNamedLotPolylines(drawing)
            .FirstOrDefault(item => LotNumbersMatch(item.LotNumber, lotNumber))
            .Polyline;
    }

    /// <summary>
    /// Used when no lot carries the number stored on the temp lines. Picks the lot with the most
    /// temp lines lying along its edges, or null when none fits. OrderByDescending is stable, so on
    /// a tie the lot met first wins.
    /// </summary>
    private static ScPolyline? FindBestMatchingLot(CadDrawing drawing, IReadOnlyList<AutomaticTempLineData> tempLines)
    {
        return EnumerateNamedLotPolylines(drawing)
            .Select(item => new
            {
                Polyline = item.Polyline,
                MatchCount = tempLines.Count(tempLine => SegmentLiesOnPolyline(tempLine.StartPoint, tempLine.EndPoint, item.Polyline))
            })
            .Where(match => match.MatchCount > 0)
            .OrderByDescending(match => match.MatchCount)
            .FirstOrDefault()?.Polyline;
    }

    /// <summary>
    /// True when both ends lie within 0.05 of the same segment and the directions differ by at most
    /// about 8 degrees. The line may be shorter than the segment and may run either way.
    /// </summary>
    private static bool SegmentLiesOnPolyline(ScPoint start, ScPoint end, ScPolyline polyline)
    {
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (polyline.TryGetSegment(index, out var segmentStart, out var segmentEnd) &&
                DistanceToSegment(start, segmentStart, segmentEnd) <= 0.05 &&
                DistanceToSegment(end, segmentStart, segmentEnd) <= 0.05 &&
                SegmentDirectionMismatch(start, end, segmentStart, segmentEnd) <= 0.01)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lazily yields closed polylines on the lot layer that have a lot number, skipping open and
    /// unnumbered ones; each enumeration rescans Entities.
    /// </summary>
    private static IEnumerable<(string LotNumber, ScPolyline Polyline)> EnumerateNamedLotPolylines(CadDrawing drawing)
    {
        var lots = drawing.Entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase));
        foreach (var polyline in lots)
        {
            var lotNumber = GetLotNumber(polyline);
            if (string.IsNullOrWhiteSpace(lotNumber))
            {
                continue;
            }

            yield return (lotNumber, polyline);
        }
    }

    /// <summary>
    /// Prefers the lot number LotInfoBuilder reads. Otherwise it takes the first non-blank item of
    /// code 1000 in the entity's extended data, whatever application wrote it, and finally falls
    /// back to empty.
    /// </summary>
    private static string GetLotNumber(ScEntity entity)
    {
        if (LotInfoBuilder.TryReadLotInfo(entity, out var lotInfo) && !string.IsNullOrWhiteSpace(lotInfo.LotNumber))
        {
            return lotInfo.LotNumber;
        }

        return entity.XData.Items
            .FirstOrDefault(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))?.StringValue
            ?? string.Empty;
    }

    /// <summary>
    /// Removes every occurrence of the StringTable.bDQ() text, trims, and compares ignoring case.
    /// Nulls count as empty, so two blank numbers match each other.
    /// </summary>
    private static bool LotNumbersMatch(string first, string second)
    {
        var normalizedFirst = (first ?? string.Empty).Replace(StringTable.bDQ(), string.Empty).Trim();
        var normalizedSecond = (second ?? string.Empty).Replace(StringTable.bDQ(), string.Empty).Trim();
        return string.Equals(normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the value begins with the StringTable.cio() text, a fixed four characters are cut and
    /// the rest is trimmed.
    /// </summary>
    private static string StripLabelPrefix(string value)
    {
        if (!value.StartsWith(StringTable.cio(), StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return value.Substring(4).Trim();
    }

    /// <summary>
    /// Imports three layers: the temp-line layer, created frozen; the label layer; and the edge
    /// layer that ResolveRoadEdgeStyle and EnumerateTempLineGroups read.
    /// </summary>
    private static void EnsureBaseLayers(CadDrawing drawing)
    {
        drawing.Layers.ImportLayer(new CadLayer(StringTable.bvy(), StringTable.bhe(), StringTable.bHv(), -1f) { IsFrozen = true });
        drawing.Layers.ImportLayer(new CadLayer(StringTable.bbI(), StringTable.bhF(), StringTable.bHv(), -1f));
        drawing.Layers.ImportLayer(new CadLayer(StringTable.bnZ(), StringTable.bHV(), StringTable.bhJ(), -1f));
    }

    /// <summary>
    /// Adds the river, water body and easement layers on top of the base layers.
    /// </summary>
    private static void EnsureAutomaticLayers(CadDrawing drawing)
    {
        EnsureBaseLayers(drawing);
        drawing.Layers.ImportLayer(new CadLayer(StringTable.cJx(), StringTable.bHV(), StringTable.bHv(), -1f));
        drawing.Layers.ImportLayer(new CadLayer(StringTable.cjI(), StringTable.bhG(), StringTable.bHv(), -1f));
        drawing.Layers.ImportLayer(new CadLayer(StringTable.cJY(), StringTable.bhF(), StringTable.bhJ(), -1f));
    }

    /// <summary>
    /// Builds the set of layers whose generated entities may go, then asks IsRemovableFeature about
    /// each entity, so only the expected entity kinds on those layers are removed. ToList runs
    /// before any removal.
    /// </summary>
    private static void RemoveGeneratedFeatures(
        CadDrawing drawing,
        bool includeRiverLayer,
        bool includeWaterBodyLayer,
        bool includeEdgeLayer,
        bool includeTrimLayer)
    {
        var managedLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (includeRiverLayer)
        {
            managedLayers.Add(StringTable.cJx());
        }

        if (includeWaterBodyLayer)
        {
            managedLayers.Add(StringTable.cjI());
        }

        if (includeEdgeLayer)
        {
            managedLayers.Add(StringTable.bnZ());
        }

        if (includeTrimLayer)
        {
            managedLayers.Add(StringTable.cJY());
        }

        var removable = drawing.Entities
            .Where(entity => managedLayers.Contains(entity.LayerName))
            .Where(entity => IsRemovableFeature(entity, includeRiverLayer, includeWaterBodyLayer, includeEdgeLayer, includeTrimLayer))
            .ToList();
        foreach (var entity in removable)
        {
            drawing.RemoveEntity(entity);
        }
    }

    /// <summary>
    /// River, water body and easement layers lose both polylines and text, since easement labels
    /// are text. The edge layer loses only polylines, which keeps the ScLine edges that
    /// FindExtensionPoint and ResolveRoadEdgeStyle read.
    /// </summary>
    private static bool IsRemovableFeature(
        ScEntity entity,
        bool includeRiverLayer,
        bool includeWaterBodyLayer,
        bool includeEdgeLayer,
        bool includeTrimLayer)
    {
        if (includeRiverLayer && entity.LayerName.Equals(StringTable.cJx(), StringComparison.OrdinalIgnoreCase))
        {
            return entity is ScPolyline || entity is ScText;
        }

        if (includeWaterBodyLayer && entity.LayerName.Equals(StringTable.cjI(), StringComparison.OrdinalIgnoreCase))
        {
            return entity is ScPolyline || entity is ScText;
        }

        if (includeTrimLayer && entity.LayerName.Equals(StringTable.cJY(), StringComparison.OrdinalIgnoreCase))
        {
            return entity is ScPolyline || entity is ScText;
        }

        return includeEdgeLayer &&
               entity.LayerName.Equals(StringTable.bnZ(), StringComparison.OrdinalIgnoreCase) &&
               entity is ScPolyline;
    }

    /// <summary>
    /// For each chained temp-line group, builds the lot-edge path and draws four bank lines from
    /// it, each side chosen separately by CreateBestOffset, then an optional easement. With a text
    /// height of 2 the offsets are 3, 11, 9 and 5.
    /// </summary>
    private IReadOnlyList<ScEntity> CreateRiverFeatures(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        IEnumerable<AutomaticTempLineData> tempLines,
        bool createEasement,
        double easementWidth,
        double drawingScale,
        double textHeight)
    {
        var baseOffset = textHeight * 1.5;
        var bankSpacing = textHeight * 4d;
        var offsets = new[] { baseOffset, baseOffset + bankSpacing, baseOffset + bankSpacing * 0.75, baseOffset + bankSpacing * 0.25 };
        var colors = new[] { StringTable.bhG(), StringTable.bhG(), StringTable.bHV(), StringTable.bHV() };
        var random = new Random();
        var entities = new List<ScEntity>();
        foreach (var (group, motherLot, boundary) in EnumerateTempLineGroups(drawing, tempLines))
        {
            // A group whose path has fewer than two points, such as a single zero-length temp
            // line, produces nothing.
            var path = BuildFeaturePath(group, motherLot);
            if (path.Count >= 2)
            {
                // The mother lot is the preferred area for the banks to stay out of; the
                // alternate-layer boundary is used only when no lot was found.
                var exclusionBoundary = Coalesce(motherLot, boundary);
                for (var index = 0; index < offsets.Length; index++)
                {
                    var offset = offsets[index];
                    // A densify spacing of half the offset makes CreateOffsetPolyline split every
                    // segment into at least two parts. This gives the jitter interior vertices to
                    // move.
                    var riverLine = CreateBestOffset(
                        path,
                        offset,
                        boundary,
                        exclusionBoundary,
                        StringTable.cJx(),
                        colors[index],
                        StringTable.bHv(),
                        offset / 2d,
                        out _);
                    if (riverLine != null)
                    {
                        // This copy is taken before jitter and serves as the last fallback when
                        // the jittered versions touch the lot.
                        var original = CopyWithVertices(riverLine, riverLine.Vertices);
                        // The first bank is jittered lightly: every third vertex moves within ±5%
                        // of the text height. The others move every interior vertex within
                        // ±baseOffset/6, unless it lies within half a text height of the previous
                        // vertex.
                        if (index == 0)
                        {
                            JitterEveryThirdVertex(riverLine, random, textHeight);
                        }
                        else
                        {
                            JitterInteriorVertices(riverLine, random, baseOffset / 3d, textHeight * 0.5);
                        }

                        // Tries the collinear-shifted line, then the jittered one, then the
                        // unjittered copy. It keeps the first that has no vertex or midpoint
                        // inside the exclusion boundary and does not cross it. The bank is dropped
                        // when all three fail.
                        var selected = SelectFirstOutside(ShiftNearCollinearVertices(riverLine), riverLine, original, exclusionBoundary);
                        if (selected != null)
                        {
                            entities.Add(selected);
                        }
                    }
                }

                if (createEasement)
                {
                    // The easement side is decided against the mother lot, or against the boundary
                    // when no lot was found; rivers use half-width densifying.
                    entities.AddRange(CreateEasement(path, motherLot ?? boundary, sidecarData, easementWidth, drawingScale, false));
                }
            }
        }

        return entities;
    }

    /// <summary>
    /// Works like the river pass, but spacing comes from the text size setting rather than the
    /// label height, and one side is chosen for the whole group. With scale 1000 and text size 2,
    /// the lines lie 3, 6, 9 and 18 away.
    /// </summary>
    private IReadOnlyList<ScEntity> CreateWaterBodyFeatures(
        CadDrawing drawing,
        CadNodSidecarData sidecarData,
        IEnumerable<AutomaticTempLineData> tempLines,
        bool createEasement,
        double easementWidth,
        double drawingScale)
    {
        var baseSpacing = Math.Max(drawingScale * ReadSettingDouble(sidecarData, StringTable.bOr(), 2d) / 1000d, 0.001);
        var spacing = baseSpacing * 1.5;
        var offsets = new[] { spacing, spacing * 2d, spacing * 3d, spacing * 6d };
        var colors = new[] { StringTable.bhG(), StringTable.bHV(), StringTable.bHV(), StringTable.bHV() };
        var random = new Random();
        var entities = new List<ScEntity>();
        foreach (var (group, motherLot, boundary) in EnumerateTempLineGroups(drawing, tempLines))
        {
            var path = BuildFeaturePath(group, motherLot);
            if (path.Count >= 2)
            {
                var exclusionBoundary = Coalesce(motherLot, boundary);
                // The side is scored once, using test lines at the first spacing. Reusing that
                // answer for every offset keeps the four lines together even if a wider offset
                // alone would score differently.
                var negateOffset = PreferNegativeOffset(path, spacing, boundary, exclusionBoundary, true);
                for (var index = 0; index < offsets.Length; index++)
                {
                    var waterLine = CreateOffsetPolyline(
                        path,
                        offsets[index],
                        negateOffset,
                        StringTable.cjI(),
                        colors[index],
                        StringTable.bHv(),
                        offsets[index]);
                    if (waterLine != null)
                    {
                        var original = CopyWithVertices(waterLine, waterLine.Vertices);
                        // Interior vertices move within ±spacing/4, skipping any within the base
                        // spacing of their predecessor; gentle corners are smoothed afterwards.
                        JitterInteriorVertices(waterLine, random, spacing / 2d, baseSpacing);
                        var selected = SelectFirstOutside(SmoothGentleCornersNormalized(waterLine), waterLine, original, exclusionBoundary);
                        if (selected != null)
                        {
                            entities.Add(selected);
                        }
                    }
                }

                if (createEasement)
                {
                    entities.AddRange(CreateEasement(path, motherLot ?? boundary, sidecarData, easementWidth, drawingScale, true));
                }
            }
        }

        return entities;
    }

    /// <summary>
    /// Draws one edge polyline per chained road group. Each is offset by the road width to the side
    /// away from the lot and styled after existing edge lines.
    /// </summary>
    private IReadOnlyList<ScEntity> CreateRoadEdges(
        CadDrawing drawing,
        IEnumerable<AutomaticTempLineData> tempLines,
        double drawingScale)
    {
        var style = ResolveRoadEdgeStyle(drawing, drawingScale);
        var entities = new List<ScEntity>();
        foreach (var (group, motherLot, boundary) in EnumerateTempLineGroups(drawing, tempLines))
        {
            // The group is copied with its extension points cleared, so the road edge follows only
            // the lot edges covered by temp lines and not the neighbouring edge lines.
            var unextended = group with { StartExtensionPoint = null, EndExtensionPoint = null };
            var path = BuildFeaturePath(unextended, motherLot);
            if (path.Count >= 2)
            {
                // The width is the one stored for the group, taken from the temp line that started
                // it in GroupConnectedTempLines. Other lines in the chain do not affect it.
                var roadWidth = group.OriginalSegment.RoadWidth > 0d ? group.OriginalSegment.RoadWidth : 10d;
                var exclusionBoundary = Coalesce(motherLot, boundary);
                var roadEdge = CreateBestRoadOffset(
                    path,
                    roadWidth,
                    boundary,
                    exclusionBoundary,
                    motherLot,
                    style.LayerName,
                    style.ColorName,
                    style.LineTypeName,
                    out _);
                // Unlike river and water lines, the road edge has no fallback candidate. If the
                // chosen side still has a point inside or a crossing, no edge is drawn for this
                // group.
                if (roadEdge != null && !TouchesBoundary(roadEdge, exclusionBoundary))
                {
                    roadEdge.SetLineTypeScale((float)Math.Max(style.LineTypeScale, 0.01));
                    entities.Add(roadEdge);
                }
            }
        }

        return entities;
    }

    /// <summary>
    /// Finds the side the feature lines would favour and puts the easement on the opposite side,
    /// trying the feature side if that offset cannot be built. Returns the easement with its label,
    /// or nothing.
    /// </summary>
    private IReadOnlyList<ScEntity> CreateEasement(
        IReadOnlyList<ScPoint> path,
        ScPolyline? boundary,
        CadNodSidecarData sidecarData,
        double easementWidth,
        double drawingScale,
        bool fullSpacing)
    {
        var width = Math.Max(easementWidth, 0.001);
        var featureSide = PreferNegativeOffset(path, width, boundary, boundary, fullSpacing);
        var oppositeSide = !featureSide;
        var easement = CreateOffsetPolyline(
            path,
            width,
            oppositeSide,
            StringTable.cJY(),
            StringTable.bhF(),
            StringTable.bhJ(),
            fullSpacing ? width : width / 2d);
        if (easement == null)
        {
            easement = CreateOffsetPolyline(
                path,
                width,
                featureSide,
                StringTable.cJY(),
                StringTable.bhF(),
                StringTable.bhJ(),
                fullSpacing ? width : width / 2d);
        }

        if (easement == null)
        {
            return Array.Empty<ScEntity>();
        }

        // Uses the same line type scale rule as DrawRiverCentreline: drawing scale / 1000 × 4,
        // with a floor of 0.01.
        easement.SetLineTypeScale((float)Math.Max(drawingScale / 1000d * 4d, 0.01));
        var label = CreateEasementLabel(easement, sidecarData, width);
        return new ArrayReadOnlyList<ScEntity>(new ScEntity[] { easement, label });
    }

    /// <summary>
    /// Uses the sign of the 2D cross product: positive when point lies to the left of the direction
    /// from start to end. Points on the line, and any point when start and end coincide, count as
    /// not left.
    /// </summary>
    private static bool IsLeftOf(ScPoint start, ScPoint end, ScPoint point)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var px = point.PreciseX - start.PreciseX;
        var py = point.PreciseY - start.PreciseY;
        return dx * py - dy * px > 0d;
    }

    /// <summary>
    /// Moves each interior vertex by a random amount within ±amplitude/2 per axis; endpoints never
    /// move. The spacing test compares against the previous vertex, which may already have moved.
    /// </summary>
    private static void JitterVertices(ScPolyline polyline, Random random, double amplitude, double minimumSpacing)
    {
        for (var index = 1; index < polyline.Vertices.Count - 1; index++)
        {
            var vertex = polyline.Vertices[index];
            var previous = polyline.Vertices[index - 1];
            if (!(ScPoint.PreciseDistance(vertex, previous) < minimumSpacing))
            {
                var offsetX = random.NextDouble() * amplitude - amplitude / 2d;
                var offsetY = random.NextDouble() * amplitude - amplitude / 2d;
                polyline.SetVertex(index, new ScPoint(vertex.PreciseX + offsetX, vertex.PreciseY + offsetY, 0d));
            }
        }
    }

    /// <summary>
    /// For each interior vertex where the direction turns by less than 45°, moves the vertex
    /// forward along the sum of the incoming and outgoing vectors by half the shorter neighbouring
    /// segment; sharper corners stay. For (0,0), (10,0), (20,1) the turn is about 6°, so (10,0)
    /// moves to roughly (14.99, 0.25). Neighbours are read from the unshifted vertices.
    /// </summary>
    private static ScPolyline SmoothGentleCorners(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 3)
        {
            return polyline;
        }

        var points = new List<ScPoint> { polyline.Vertices[0] };
        for (var index = 1; index < polyline.Vertices.Count - 1; index++)
        {
            var previous = polyline.Vertices[index - 1];
            var current = polyline.Vertices[index];
            var next = polyline.Vertices[index + 1];
            var inX = current.PreciseX - previous.PreciseX;
            var inY = current.PreciseY - previous.PreciseY;
            var outX = next.PreciseX - current.PreciseX;
            var outY = next.PreciseY - current.PreciseY;
            var inLength = Math.Sqrt(inX * inX + inY * inY);
            var outLength = Math.Sqrt(outX * outX + outY * outY);
            if (inLength > 1e-09 &&
                outLength > 1e-09 &&
                Math.Acos(Math.Clamp(inX / inLength * (outX / outLength) + inY / inLength * (outY / outLength), -1d, 1d)) < Math.PI / 4d)
            {
                var direction = Normalize(inX + outX, inY + outY);
                if (direction.HasValue)
                {
                    var unit = direction.GetValueOrDefault();
                    var shift = Math.Min(inLength, outLength) / 2d;
                    points.Add(new ScPoint(current.PreciseX + unit.X * shift, current.PreciseY + unit.Y * shift, 0d));
                    continue;
                }
            }

            points.Add(current);
        }

        points.Add(polyline.Vertices[polyline.Vertices.Count - 1]);
        return CopyWithVertices(polyline, points);
    }

    /// <summary>
    /// Places the width label at the midpoint of the middle segment, one text height to the left of
    /// its upright direction. With five vertices the index is 2, so the segment from vertex 1 to
    /// vertex 2 is used; a two-vertex easement uses its only segment. The text height comes from
    /// the settings, not from existing labels.
    /// </summary>
    private ScDText CreateEasementLabel(ScPolyline easement, CadNodSidecarData sidecarData, double width)
    {
        var drawingScale = ReadSettingDouble(sidecarData, StringTable.cp(), 1000d);
        var textSize = ReadSettingDouble(sidecarData, StringTable.bOr(), 2d);
        var textHeight = Math.Max(drawingScale * textSize / 1000d, 0.001);
        var index = easement.Vertices.Count / 2;
        if (index >= easement.Vertices.Count)
        {
            index = easement.Vertices.Count - 1;
        }

        if (index <= 0)
        {
            index = 1;
        }

        var start = easement.Vertices[index - 1];
        var end = easement.Vertices[index];
        var midpoint = new ScPoint((start.PreciseX + end.PreciseX) / 2d, (start.PreciseY + end.PreciseY) / 2d, 0d);
        var angle = Math.Atan2(end.PreciseY - start.PreciseY, end.PreciseX - start.PreciseX);
        if (angle > Math.PI / 2d || angle < -Math.PI / 2d)
        {
            angle += Math.PI;
        }

        var label = new ScDText(
            new ScPoint(midpoint.PreciseX + -Math.Sin(angle) * textHeight, midpoint.PreciseY + Math.Cos(angle) * textHeight, 0d),
            string.Concat(StringTable.cji(), width.ToString(CultureInfo.InvariantCulture), StringTable.cjJ()),
            (float)textHeight,
            StringTable.cJY(),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f,
            null);
        label.SetRotationDegrees((float)(angle * 180d / Math.PI));
        label.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
        return label;
    }

    /// <summary>
    /// Lazy: the edge lines are read when enumeration starts, and each connected chain is yielded
    /// with its lot and boundary as the caller iterates.
    /// </summary>
    private IEnumerable<(ExtendedTempLineGroup Group, ScPolyline? MotherLot, ScPolyline? Boundary)> EnumerateTempLineGroups(
        CadDrawing drawing,
        IEnumerable<AutomaticTempLineData> tempLines)
    {
        var edgeLines = drawing.Entities
            .OfType<ScLine>()
            .Where(line => line.LayerName.Equals(StringTable.bnZ(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Temp lines are grouped by the lot number in their extended data, ignoring case but none
        // of the other normalisation in LotNumbersMatch. As a result "12A" and " 12A" form
        // separate groups.
        foreach (var lotGroup in tempLines.GroupBy(tempLine => tempLine.MotherLotNumber ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        {
            var lotTempLines = lotGroup.ToList();
            // When no lot carries that number, the lot with the most temp lines on its edges is
            // used instead; the result can still be null.
            var motherLot = FindLot(drawing, lotGroup.Key) ?? FindBestMatchingLot(drawing, lotTempLines);
            // The boundary is a polyline on the alternate layer with the same number, or the only
            // polyline there. Otherwise the mother lot is the boundary too, and ScoreCandidate
            // then counts it once.
            var boundary = FindLotOnAlternateLayer(drawing, lotGroup.Key) ?? motherLot;
            foreach (var segment in GroupConnectedTempLines(lotTempLines))
            {
                yield return (CreateExtendedGroup(segment, edgeLines), motherLot, boundary);
            }
        }
    }

    /// <summary>
    /// Chains greedily: each group starts from the first remaining line and grows at both ends
    /// until no remaining line touches either end within 0.001. At a junction of three lines, only
    /// one continues the chain and the other starts a group of its own.
    /// </summary>
    private static List<AutomaticTempLineGroup> GroupConnectedTempLines(List<AutomaticTempLineData> tempLines)
    {
        var groups = new List<AutomaticTempLineGroup>();
        var remaining = tempLines.ToList();
        while (remaining.Count > 0)
        {
            var first = remaining[0];
            remaining.RemoveAt(0);
            var group = new AutomaticTempLineGroup(
                new List<AutomaticTempLineData> { first },
                first.Description,
                first.MotherLotNumber,
                first.RoadWidth);
            ExtendGroup(group, remaining);
            groups.Add(group);
        }

        return groups;
    }

    /// <summary>
    /// Both ends are tried on every pass because | does not short-circuit; the loop stops after a
    /// pass in which neither end grew.
    /// </summary>
    private static void ExtendGroup(AutomaticTempLineGroup group, List<AutomaticTempLineData> remaining)
    {
        var extended = true;
        while (extended)
        {
            extended = TryExtendGroupEnd(group, remaining);
            extended = TryExtendGroupStart(group, remaining) | extended;
        }
    }

    /// <summary>
    /// A line that touches at its far end is reversed with ReverseTempLine, so each line in the
    /// chain starts where its predecessor ends.
    /// </summary>
    private static bool TryExtendGroupEnd(AutomaticTempLineGroup group, List<AutomaticTempLineData> remaining)
    {
        var endPoint = group.TempLines[group.TempLines.Count - 1].EndPoint;
        var next = FindTouchingTempLine(remaining, endPoint);
        if (next is null)
        {
            return false;
        }

        remaining.Remove(next);
        group.TempLines.Add(PointsCoincide(next.StartPoint, endPoint) ? next : ReverseTempLine(next));
        return true;
    }

    private static bool TryExtendGroupStart(AutomaticTempLineGroup group, List<AutomaticTempLineData> remaining)
    {
        var startPoint = group.TempLines[0].StartPoint;
        var previous = FindTouchingTempLine(remaining, startPoint);
        if (previous is null)
        {
            return false;
        }

        remaining.Remove(previous);
        group.TempLines.Insert(0, PointsCoincide(previous.EndPoint, startPoint) ? previous : ReverseTempLine(previous));
        return true;
    }

    /// <summary>
    /// Returns the first line with either end within 0.001 of point; when several touch, list order
    /// decides.
    /// </summary>
    private static AutomaticTempLineData? FindTouchingTempLine(List<AutomaticTempLineData> tempLines, ScPoint point)
    {
        return tempLines.FirstOrDefault(tempLine =>
            PointsCoincide(tempLine.StartPoint, point) || PointsCoincide(tempLine.EndPoint, point));
    }

    private static AutomaticTempLineData ReverseTempLine(AutomaticTempLineData tempLine)
    {
        return tempLine with { StartPoint = tempLine.EndPoint, EndPoint = tempLine.StartPoint };
    }

    /// <summary>
    /// Searches outward at both chain ends. At the start the direction runs from the first line's
    /// end to its start, and at the end from the last line's start to its end.
    /// </summary>
    private static ExtendedTempLineGroup CreateExtendedGroup(AutomaticTempLineGroup group, IReadOnlyList<ScLine> edgeLines)
    {
        ScPoint? startExtension = null;
        ScPoint? endExtension = null;
        if (group.TempLines.Count > 0)
        {
            startExtension = FindExtensionPoint(group.TempLines[0].StartPoint, group.TempLines[0].EndPoint, edgeLines);
            var last = group.TempLines[group.TempLines.Count - 1];
            endExtension = FindExtensionPoint(last.EndPoint, last.StartPoint, edgeLines);
        }

        return new ExtendedTempLineGroup(group, startExtension, endExtension);
    }

    /// <summary>
    /// Among edge-layer lines touching the endpoint, returns the far end of the line that best
    /// continues outward. Best means the highest cosine with the direction from otherEnd to
    /// endpoint, and only positive cosines qualify, so lines turning back are ignored. A degenerate
    /// direction returns the far end of the first touching line.
    /// </summary>
    private static ScPoint? FindExtensionPoint(ScPoint endpoint, ScPoint otherEnd, IReadOnlyList<ScLine> edgeLines)
    {
        var directionX = endpoint.PreciseX - otherEnd.PreciseX;
        var directionY = endpoint.PreciseY - otherEnd.PreciseY;
        var directionLength = Math.Sqrt(directionX * directionX + directionY * directionY);
        ScPoint? best = null;
        var bestCosine = 0d;
        foreach (var line in edgeLines)
        {
            var startTouches = PointsCoincide(endpoint, line.Start);
            var endTouches = PointsCoincide(endpoint, line.End);
            if (startTouches || endTouches)
            {
                var farPoint = startTouches ? line.End : line.Start;
                if (directionLength <= DegenerateLengthTolerance)
                {
                    return farPoint;
                }

                var candidateX = farPoint.PreciseX - endpoint.PreciseX;
                var candidateY = farPoint.PreciseY - endpoint.PreciseY;
                var candidateLength = Math.Sqrt(candidateX * candidateX + candidateY * candidateY);
                if (candidateLength > DegenerateLengthTolerance)
                {
                    var cosine = (directionX * candidateX + directionY * candidateY) / (directionLength * candidateLength);
                    if (cosine > bestCosine)
                    {
                        bestCosine = cosine;
                        best = farPoint;
                    }
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Takes the lot-edge run under the chain, adds the extension points at whichever end is nearer
    /// their anchors, and then removes duplicates and out-and-back spikes.
    /// </summary>
    private static List<ScPoint> BuildFeaturePath(ExtendedTempLineGroup group, ScPolyline? motherLot)
    {
        var basePath = BuildBoundaryPath(group.OriginalSegment, motherLot);
        if (basePath.Count < 2)
        {
            return basePath;
        }

        var points = basePath.ToList();
        if (group.StartExtensionPoint is { } startExtension)
        {
            AddExtensionPoint(points, startExtension, group.OriginalSegment.TempLines[0].StartPoint);
        }

        if (group.EndExtensionPoint is { } endExtension)
        {
            var tempLines = group.OriginalSegment.TempLines;
            AddExtensionPoint(points, endExtension, tempLines[tempLines.Count - 1].EndPoint);
        }

        return RemoveBacktracks(RemoveConsecutiveDuplicates(points));
    }

    /// <summary>
    /// Skips an extension already in the path. The base path may run opposite to the chain, so the
    /// end of the path nearer the anchor decides where the point goes; ties go to the front.
    /// </summary>
    private static void AddExtensionPoint(List<ScPoint> points, ScPoint extension, ScPoint anchor)
    {
        if (points.Count == 0 || ContainsPoint(points, extension))
        {
            return;
        }

        var distanceToFirst = ScPoint.PreciseDistance(anchor, points[0]);
        var distanceToLast = ScPoint.PreciseDistance(anchor, points[points.Count - 1]);
        if (distanceToFirst <= distanceToLast)
        {
            points.Insert(0, extension);
            return;
        }

        points.Add(extension);
    }

    /// <summary>
    /// When at least two chain points land on lot vertices, the chain is replaced by the lot
    /// vertices it spans, including any vertex between the matched ones, so the path follows the
    /// lot exactly. Otherwise the chain points are used as drawn.
    /// </summary>
    private static List<ScPoint> BuildBoundaryPath(AutomaticTempLineGroup group, ScPolyline? motherLot)
    {
        var points = CollectGroupPoints(group);
        if (motherLot == null)
        {
            return points;
        }

        var indices = MatchVertexIndices(points, motherLot.Vertices);
        if (indices.Count >= 2)
        {
            return ExtractVertexRun(indices, motherLot);
        }

        return points;
    }

    /// <summary>
    /// Flattens the chain into a point list, skipping a start equal to the previous end and an end
    /// equal to its own start. Lines A→B and B→C give A, B, C.
    /// </summary>
    private static List<ScPoint> CollectGroupPoints(AutomaticTempLineGroup group)
    {
        var points = new List<ScPoint>();
        foreach (var tempLine in group.TempLines)
        {
            if (points.Count == 0 || !PointsCoincide(points[points.Count - 1], tempLine.StartPoint))
            {
                points.Add(tempLine.StartPoint);
            }

            if (!PointsCoincide(points[points.Count - 1], tempLine.EndPoint))
            {
                points.Add(tempLine.EndPoint);
            }
        }

        return points;
    }

    /// <summary>
    /// Collects the distinct vertex indices hit by the chain points, sorted ascending. The chain's
    /// order is lost here; ExtractVertexRun recovers the order from the gaps.
    /// </summary>
    private static List<int> MatchVertexIndices(List<ScPoint> points, IReadOnlyList<ScPoint> vertices)
    {
        var indices = new List<int>();
        foreach (var point in points)
        {
            var index = FindVertexIndex(vertices, point);
            if (index >= 0 && !indices.Contains(index))
            {
                indices.Add(index);
            }
        }

        indices.Sort();
        return indices;
    }

    /// <summary>
    /// An exact match within 0.001 per axis wins, otherwise the nearest vertex closer than 0.01 in
    /// distance, otherwise -1.
    /// </summary>
    private static int FindVertexIndex(IReadOnlyList<ScPoint> vertices, ScPoint point)
    {
        for (var index = 0; index < vertices.Count; index++)
        {
            if (PointsCoincide(vertices[index], point))
            {
                return index;
            }
        }

        var bestDistance = double.MaxValue;
        var bestIndex = -1;
        for (var index = 0; index < vertices.Count; index++)
        {
            var distance = ScPoint.PreciseDistance(vertices[index], point);
            if (distance < bestDistance && distance < 0.01)
            {
                bestDistance = distance;
                bestIndex = index;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Decides whether the matched indices run straight through the vertex list or across its end,
    /// and extracts the vertices between the first and last accordingly.
    /// </summary>
    private static List<ScPoint> ExtractVertexRun(List<int> indices, ScPolyline polyline)
    {
        if (!WrapsAround(indices, polyline.Vertices.Count))
        {
            return ExtractDirectRun(indices, polyline);
        }

        return ExtractWrappedRun(RotateAfterLargestGap(indices), polyline);
    }

    /// <summary>
    /// Compares the gap across the end of the vertex list with the largest gap inside the sorted
    /// indices. With 10 vertices, [0,1,8,9] has an inner gap of 7 and a wrap gap of 0+10−9 = 1, so
    /// it wraps. [2,3,5] has inner gaps 1 and 2 and a wrap gap of 7, so it does not.
    /// </summary>
    private static bool WrapsAround(List<int> indices, int vertexCount)
    {
        if (indices.Count <= 1)
        {
            return false;
        }

        var largestGap = 0;
        for (var index = 0; index < indices.Count - 1; index++)
        {
            largestGap = Math.Max(largestGap, indices[index + 1] - indices[index]);
        }

        return indices[0] + vertexCount - indices[indices.Count - 1] < largestGap;
    }

    /// <summary>
    /// Rotates the sorted indices to start just after the largest inner gap, so [0,1,8,9] becomes
    /// [8,9,0,1]. On equal gaps the first one is used.
    /// </summary>
    private static List<int> RotateAfterLargestGap(List<int> indices)
    {
        var largestGap = 0;
        var gapIndex = 0;
        for (var index = 0; index < indices.Count - 1; index++)
        {
            var gap = indices[index + 1] - indices[index];
            if (gap > largestGap)
            {
                largestGap = gap;
                gapIndex = index;
            }
        }

        var rotated = new List<int>();
        for (var index = gapIndex + 1; index < indices.Count; index++)
        {
            rotated.Add(indices[index]);
        }

        for (var index = 0; index <= gapIndex; index++)
        {
            rotated.Add(indices[index]);
        }

        return rotated;
    }

    /// <summary>
    /// Walks from the first index to the end of the vertex list, then from vertex 0 to the last
    /// index, so [8,9,0,1] yields vertices 8, 9, 0, 1. Indices between the first and last matter
    /// only through those two.
    /// </summary>
    private static List<ScPoint> ExtractWrappedRun(List<int> indices, ScPolyline polyline)
    {
        var points = new List<ScPoint>();
        var first = indices[0];
        var last = indices[indices.Count - 1];
        for (var index = first; index < polyline.Vertices.Count; index++)
        {
            points.Add(polyline.Vertices[index]);
        }

        for (var index = 0; index <= last; index++)
        {
            points.Add(polyline.Vertices[index]);
        }

        return points;
    }

    /// <summary>
    /// Takes every vertex from the lowest index to the highest, inclusive, so [2,3,5] also includes
    /// vertex 4.
    /// </summary>
    private static List<ScPoint> ExtractDirectRun(List<int> indices, ScPolyline polyline)
    {
        var points = new List<ScPoint>();
        for (var index = indices[0]; index <= indices[indices.Count - 1]; index++)
        {
            points.Add(polyline.Vertices[index]);
        }

        return points;
    }

    private static bool ContainsPoint(List<ScPoint> points, ScPoint target)
    {
        return points.Any(point => PointsCoincide(point, target));
    }

    /// <summary>
    /// Removes spikes where the path goes out and straight back: in A, B, A the B is dropped. The
    /// scan restarts after each removal until none remain, and the leftover A, A is then merged.
    /// </summary>
    private static List<ScPoint> RemoveBacktracks(List<ScPoint> points)
    {
        if (points.Count < 3)
        {
            return points;
        }

        var result = points.ToList();
        var changed = true;
        while (changed && result.Count >= 3)
        {
            changed = false;
            for (var index = 0; index <= result.Count - 3; index++)
            {
                if (PointsCoincide(result[index], result[index + 2]))
                {
                    result.RemoveAt(index + 1);
                    changed = true;
                    break;
                }
            }
        }

        return RemoveConsecutiveDuplicates(result);
    }

    /// <summary>
    /// Merges neighbouring points within 0.001. When at least three points remain, a final point
    /// equal to the first is dropped, which turns a closed loop into an open list.
    /// </summary>
    private static List<ScPoint> RemoveConsecutiveDuplicates(List<ScPoint> points)
    {
        var result = new List<ScPoint>();
        foreach (var point in points)
        {
            if (result.Count == 0 || !PointsCoincide(result[result.Count - 1], point))
            {
                result.Add(point);
            }
        }

        if (result.Count >= 3 && PointsCoincide(result[0], result[result.Count - 1]))
        {
            result.RemoveAt(result.Count - 1);
        }

        return result;
    }

    /// <summary>
    /// Builds both offset candidates on a scratch layer, never added to the drawing, and returns
    /// true when the negative one scores no worse. Ties, missing boundaries, and the case where
    /// neither candidate can be built all favour negative.
    /// </summary>
    private static bool PreferNegativeOffset(
        IReadOnlyList<ScPoint> points,
        double offset,
        ScPolyline? boundary,
        ScPolyline? exclusionBoundary,
        bool fullSpacing)
    {
        var negative = CreateOffsetPolyline(points, offset, true, StringTable.n(), StringTable.bHx(), StringTable.bHv(), fullSpacing ? offset : offset / 2d);
        var positive = CreateOffsetPolyline(points, offset, false, StringTable.n(), StringTable.bHx(), StringTable.bHv(), fullSpacing ? offset : offset / 2d);
        if (negative == null && positive == null)
        {
            return true;
        }

        if (negative != null && positive == null)
        {
            return true;
        }

        if (positive != null && negative == null)
        {
            return false;
        }

        if (boundary == null && exclusionBoundary == null)
        {
            return true;
        }

        var negativeScore = ScoreCandidate(negative!, exclusionBoundary, boundary);
        var positiveScore = ScoreCandidate(positive!, exclusionBoundary, boundary);
        return negativeScore <= positiveScore;
    }

    /// <summary>
    /// Makes the same choice as PreferNegativeOffset, but returns the chosen polyline already on
    /// the target layer and reports its side through usedNegativeOffset.
    /// </summary>
    private static ScPolyline? CreateBestOffset(
        IReadOnlyList<ScPoint> points,
        double offset,
        ScPolyline? boundary,
        ScPolyline? outsideExclusionBoundary,
        string layerName,
        string colorName,
        string lineTypeName,
        double? densifySpacing,
        out bool usedNegativeOffset)
    {
        usedNegativeOffset = true;
        var negative = CreateOffsetPolyline(points, offset, true, layerName, colorName, lineTypeName, densifySpacing);
        var positive = CreateOffsetPolyline(points, offset, false, layerName, colorName, lineTypeName, densifySpacing);
        if (negative == null && positive == null)
        {
            return null;
        }

        if (negative != null && positive == null)
        {
            return negative;
        }

        if (positive != null && negative == null)
        {
            usedNegativeOffset = false;
            return positive;
        }

        if (boundary == null && outsideExclusionBoundary == null)
        {
            return negative;
        }

        var negativeScore = ScoreCandidate(negative!, outsideExclusionBoundary, boundary);
        var positiveScore = ScoreCandidate(positive!, outsideExclusionBoundary, boundary);
        if (negativeScore <= positiveScore)
        {
            return negative;
        }

        usedNegativeOffset = false;
        return positive;
    }

    /// <summary>
    /// Adds a penalty of 100,000,000 for each path segment whose offset lies on the lot's interior
    /// side. This outweighs the ScoreCandidate terms unless crossings reach the hundreds, so the
    /// road edge goes away from the lot. No densify spacing is passed, which keeps one vertex per
    /// path point for CountSegmentsOnLotSide.
    /// </summary>
    private static ScPolyline? CreateBestRoadOffset(
        IReadOnlyList<ScPoint> points,
        double offset,
        ScPolyline? boundary,
        ScPolyline? outsideExclusionBoundary,
        ScPolyline? motherLot,
        string layerName,
        string colorName,
        string lineTypeName,
        out bool usedNegativeOffset)
    {
        usedNegativeOffset = true;
        var negative = CreateOffsetPolyline(points, offset, true, layerName, colorName, lineTypeName, null);
        var positive = CreateOffsetPolyline(points, offset, false, layerName, colorName, lineTypeName, null);
        if (negative == null && positive == null)
        {
            return null;
        }

        if (negative != null && positive == null)
        {
            return negative;
        }

        if (positive != null && negative == null)
        {
            usedNegativeOffset = false;
            return positive;
        }

        var negativeScore = ScoreCandidate(negative!, outsideExclusionBoundary, boundary) +
                            CountSegmentsOnLotSide(points, negative!, motherLot) * 100000000L;
        var positiveScore = ScoreCandidate(positive!, outsideExclusionBoundary, boundary) +
                            CountSegmentsOnLotSide(points, positive!, motherLot) * 100000000L;
        if (negativeScore <= positiveScore)
        {
            return negative;
        }

        usedNegativeOffset = false;
        return positive;
    }

    private static ScPolyline? Coalesce(ScPolyline? first, ScPolyline? second)
    {
        return first ?? second;
    }

    /// <summary>
    /// Returns the first of the three candidates that does not touch the exclusion boundary, or
    /// null; with no boundary the first always wins.
    /// </summary>
    private static ScPolyline? SelectFirstOutside(
        ScPolyline first,
        ScPolyline second,
        ScPolyline third,
        ScPolyline? outsideExclusionBoundary)
    {
        if (!TouchesBoundary(first, outsideExclusionBoundary))
        {
            return first;
        }

        if (!TouchesBoundary(second, outsideExclusionBoundary))
        {
            return second;
        }

        if (!TouchesBoundary(third, outsideExclusionBoundary))
        {
            return third;
        }

        return null;
    }

    /// <summary>
    /// A null boundary is never touched. Otherwise any vertex or segment midpoint inside, or any
    /// crossing of a boundary edge, counts; a line running just outside and parallel does not
    /// touch.
    /// </summary>
    private static bool TouchesBoundary(ScPolyline polyline, ScPolyline? outsideExclusionBoundary)
    {
        if (outsideExclusionBoundary == null)
        {
            return false;
        }

        return CountInsideVerticesAndMidpoints(polyline, outsideExclusionBoundary) > 0 ||
               CountCrossings(polyline, outsideExclusionBoundary) > 0;
    }

    /// <summary>
    /// Weighted penalty: each crossing of the exclusion boundary costs 1,000,000 and each vertex or
    /// midpoint inside it 10,000. A different boundary adds 100 per crossing and 1 per inside
    /// point. One crossing of the lot plus three inside points scores 1,030,000, so any candidate
    /// without a crossing beats it. When both arguments are the same polyline it is counted once.
    /// </summary>
    private static long ScoreCandidate(ScPolyline candidate, ScPolyline? exclusionBoundary, ScPolyline? boundary)
    {
        var score = 0L;
        if (exclusionBoundary != null)
        {
            score += CountCrossings(candidate, exclusionBoundary) * 1000000L;
            score += CountInsideVerticesAndMidpoints(candidate, exclusionBoundary) * 10000L;
        }

        if (boundary != null && !ReferenceEquals(boundary, exclusionBoundary))
        {
            score += CountCrossings(candidate, boundary) * 100L;
            score += CountInsideVerticesAndMidpoints(candidate, boundary);
        }

        return score;
    }

    /// <summary>
    /// Candidate segment i is compared with path segment i, so the counts must match or 0 is
    /// returned. For each path segment that lies on a lot edge, it counts one when the candidate's
    /// segment midpoint falls on the side where the lot interior is.
    /// </summary>
    private static int CountSegmentsOnLotSide(IReadOnlyList<ScPoint> points, ScPolyline candidate, ScPolyline? motherLot)
    {
        if (motherLot == null || points.Count < 2 || candidate.Vertices.Count != points.Count)
        {
            return 0;
        }

        var count = 0;
        for (var index = 0; index < points.Count - 1; index++)
        {
            var start = points[index];
            var end = points[index + 1];
            if (TryFindMotherLotSegment(start, end, motherLot, out var segmentStart, out var segmentEnd))
            {
                var interiorSide = ResolveInteriorSide(motherLot, segmentStart, segmentEnd);
                if (interiorSide != 0)
                {
                    var midpoint = new ScPoint(
                        (candidate.Vertices[index].PreciseX + candidate.Vertices[index + 1].PreciseX) / 2d,
                        (candidate.Vertices[index].PreciseY + candidate.Vertices[index + 1].PreciseY) / 2d,
                        0d);
                    var candidateSide = OrientationSign(segmentStart, segmentEnd, midpoint);
                    if (candidateSide != 0 && candidateSide == interiorSide)
                    {
                        count++;
                    }
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Only the boolean depends on the lot; both out values are always the given start and end, so
    /// the side tests use the path segment's own direction. It matches an exact edge in either
    /// direction, or an edge the segment lies along within 0.05 and about 8 degrees.
    /// </summary>
    private static bool TryFindMotherLotSegment(
        ScPoint start,
        ScPoint end,
        ScPolyline motherLot,
        out ScPoint segmentStart,
        out ScPoint segmentEnd)
    {
        segmentStart = start;
        segmentEnd = end;
        for (var index = 0; index < motherLot.SegmentCount; index++)
        {
            if (motherLot.TryGetSegment(index, out var lotStart, out var lotEnd))
            {
                var sameDirection = PointsCoincide(start, lotStart) && PointsCoincide(end, lotEnd);
                var reversed = PointsCoincide(start, lotEnd) && PointsCoincide(end, lotStart);
                if (sameDirection | reversed)
                {
                    return true;
                }

                if (DistanceToSegment(start, lotStart, lotEnd) <= 0.05 &&
                    DistanceToSegment(end, lotStart, lotEnd) <= 0.05 &&
                    SegmentDirectionMismatch(start, end, lotStart, lotEnd) <= 0.01)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Probes to each side of the segment midpoint at 0.1% of the length, at least 0.05; a 100-unit
    /// edge is probed 0.1 away. Returns 1 when the left side (positive normal) is inside and -1 for
    /// the right. Returns 0 when both or neither are inside, or when the segment is degenerate.
    /// </summary>
    private static int ResolveInteriorSide(ScPolyline polygon, ScPoint start, ScPoint end)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 1e-09)
        {
            return 0;
        }

        var probeDistance = Math.Max(length * 0.001, 0.05);
        var normalX = -dy / length;
        var normalY = dx / length;
        var midpoint = new ScPoint((start.PreciseX + end.PreciseX) / 2d, (start.PreciseY + end.PreciseY) / 2d, 0d);
        var positiveProbe = new ScPoint(midpoint.PreciseX + normalX * probeDistance, midpoint.PreciseY + normalY * probeDistance, 0d);
        var negativeProbe = new ScPoint(midpoint.PreciseX - normalX * probeDistance, midpoint.PreciseY - normalY * probeDistance, 0d);
        var positiveInside = LotInfoBuilder.PolygonContainsPoint(polygon, positiveProbe);
        var negativeInside = LotInfoBuilder.PolygonContainsPoint(polygon, negativeProbe);
        if (positiveInside && !negativeInside)
        {
            return 1;
        }

        if (negativeInside && !positiveInside)
        {
            return -1;
        }

        return 0;
    }

    /// <summary>
    /// Uses the same sign convention as ResolveInteriorSide: 1 for left and -1 for right. A cross
    /// product within 1e-7 of zero counts as on the line.
    /// </summary>
    private static int OrientationSign(ScPoint start, ScPoint end, ScPoint point)
    {
        var cross = (end.PreciseX - start.PreciseX) * (point.PreciseY - start.PreciseY) -
                    (end.PreciseY - start.PreciseY) * (point.PreciseX - start.PreciseX);
        if (Math.Abs(cross) <= 1e-07)
        {
            return 0;
        }

        if (!(cross > 0d))
        {
            return -1;
        }

        return 1;
    }

    /// <summary>
    /// Offsets each non-degenerate segment by the signed distance along its left normal, then joins
    /// neighbours at the intersection of their infinite lines, giving mitred corners; parallel
    /// neighbours meet at the midpoint of the gap. The path (0,0), (10,0), (10,10) offset 1 gives
    /// (0,1), (9,1), (9,10). The result is open, or null when no segment has length.
    /// </summary>
    private static ScPolyline? CreateOffsetPolyline(
        IReadOnlyList<ScPoint> points,
        double offset,
        bool negateOffset,
        string layerName,
        string colorName,
        string lineTypeName,
        double? densifySpacing)
    {
        if (points.Count < 2)
        {
            return null;
        }

        var segments = new List<OffsetSegment>();
        var signedOffset = negateOffset ? -offset : offset;
        for (var index = 0; index < points.Count - 1; index++)
        {
            if (TryOffsetSegment(points[index], points[index + 1], signedOffset, out var segment))
            {
                segments.Add(segment);
            }
        }

        if (segments.Count == 0)
        {
            return null;
        }

        var vertices = new List<ScPoint> { segments[0].Start };
        for (var index = 1; index < segments.Count; index++)
        {
            var corner = TryIntersectLines(segments[index - 1], segments[index], out var intersection)
                ? intersection
                : new ScPoint(
                    (segments[index - 1].End.PreciseX + segments[index].Start.PreciseX) / 2d,
                    (segments[index - 1].End.PreciseY + segments[index].Start.PreciseY) / 2d,
                    0d);
            vertices.Add(corner);
        }

        vertices.Add(segments[segments.Count - 1].End);
        if (densifySpacing.HasValue && densifySpacing.GetValueOrDefault() > 0d)
        {
            // When the densify spacing equals exactly half the offset, each segment gets at least
            // two parts. Otherwise a segment is split only when it is at least twice the spacing
            // long.
            vertices = Densify(vertices, densifySpacing.Value, densifySpacing.Value == offset / 2d ? 2 : 1);
        }

        return new ScPolyline(vertices, layerName, colorName, lineTypeName, -1f, false, 0f, null, null);
    }

    /// <summary>
    /// The left normal is (-dy, dx) divided by the length, so a positive offset moves to the left
    /// of travel. Segments up to 1e-9 long are rejected.
    /// </summary>
    private static bool TryOffsetSegment(ScPoint start, ScPoint end, double offset, out OffsetSegment segment)
    {
        segment = default;
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 1e-09)
        {
            return false;
        }

        var normalX = -dy / length;
        var normalY = dx / length;
        var offsetStart = new ScPoint(start.PreciseX + normalX * offset, start.PreciseY + normalY * offset, 0d);
        var offsetEnd = new ScPoint(end.PreciseX + normalX * offset, end.PreciseY + normalY * offset, 0d);
        segment = new OffsetSegment(offsetStart, offsetEnd);
        return true;
    }

    /// <summary>
    /// Intersects the infinite lines through the two segments, not the segments themselves, using
    /// the determinant form. Returns false when the lines are parallel within 1e-12.
    /// </summary>
    private static bool TryIntersectLines(OffsetSegment first, OffsetSegment second, out ScPoint intersection)
    {
        intersection = default;
        var x1 = first.Start.PreciseX;
        var y1 = first.Start.PreciseY;
        var x2 = first.End.PreciseX;
        var y2 = first.End.PreciseY;
        var x3 = second.Start.PreciseX;
        var y3 = second.Start.PreciseY;
        var x4 = second.End.PreciseX;
        var y4 = second.End.PreciseY;
        var denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        if (Math.Abs(denominator) <= 1e-12)
        {
            return false;
        }

        var x = ((x1 * y2 - y1 * x2) * (x3 - x4) - (x1 - x2) * (x3 * y4 - y3 * x4)) / denominator;
        var y = ((x1 * y2 - y1 * x2) * (y3 - y4) - (y1 - y2) * (x3 * y4 - y3 * x4)) / denominator;
        intersection = new ScPoint(x, y, 0d);
        return true;
    }

    /// <summary>
    /// Splits each segment into max(minimumSteps, floor(length/spacing)) equal parts. A 10-unit
    /// segment with spacing 3 gets 3 parts, adding points at 3.33 and 6.67. Each segment's start is
    /// added once, and the final point is appended at the end.
    /// </summary>
    private static List<ScPoint> Densify(IReadOnlyList<ScPoint> points, double spacing, int minimumSteps)
    {
        var result = new List<ScPoint>();
        for (var index = 0; index < points.Count - 1; index++)
        {
            var start = points[index];
            var end = points[index + 1];
            var length = ScPoint.PreciseDistance(start, end);
            var steps = Math.Max(minimumSteps, (int)(length / Math.Max(spacing, 1e-09)));
            result.Add(start);
            for (var step = 1; step < steps; step++)
            {
                var fraction = (double)step / steps;
                result.Add(new ScPoint(
                    start.PreciseX + fraction * (end.PreciseX - start.PreciseX),
                    start.PreciseY + fraction * (end.PreciseY - start.PreciseY),
                    0d));
            }
        }

        result.Add(points[points.Count - 1]);
        return result;
    }

    /// <summary>
    /// Moves vertices 2, 5, 8 and so on by at most ±5% of scale per axis. The first two and last
    /// two vertices never move, so the ends stay attached.
    /// </summary>
    private static void JitterEveryThirdVertex(ScPolyline polyline, Random random, double scale)
    {
        var amplitude = scale * 0.1;
        for (var index = 2; index < polyline.Vertices.Count - 2; index += 3)
        {
            var vertex = polyline.Vertices[index];
            var offsetX = (random.NextDouble() - 0.5) * amplitude;
            var offsetY = (random.NextDouble() - 0.5) * amplitude;
            polyline.SetVertex(index, new ScPoint(vertex.PreciseX + offsetX, vertex.PreciseY + offsetY, 0d));
        }
    }

    /// <summary>
    /// Moves each interior vertex within ±amplitude/2 per axis unless it lies within minimumSpacing
    /// of the previous vertex, which may already have moved; endpoints stay.
    /// </summary>
    private static void JitterInteriorVertices(ScPolyline polyline, Random random, double amplitude, double minimumSpacing)
    {
        for (var index = 1; index < polyline.Vertices.Count - 1; index++)
        {
            var vertex = polyline.Vertices[index];
            var previous = polyline.Vertices[index - 1];
            if (!(ScPoint.PreciseDistance(vertex, previous) < minimumSpacing))
            {
                var offsetX = random.NextDouble() * amplitude - amplitude / 2d;
                var offsetY = random.NextDouble() * amplitude - amplitude / 2d;
                polyline.SetVertex(index, new ScPoint(vertex.PreciseX + offsetX, vertex.PreciseY + offsetY, 0d));
            }
        }
    }

    /// <summary>
    /// Uses the absolute cosine, so both nearly straight corners and near-reversals fall under 30°.
    /// Such a vertex moves forward along the bisector by 10% of the shorter neighbouring segment. A
    /// full reversal has a zero bisector and keeps its vertex.
    /// </summary>
    private static ScPolyline ShiftNearCollinearVertices(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 3)
        {
            return polyline;
        }

        var points = new List<ScPoint> { polyline.Vertices[0] };
        for (var index = 1; index < polyline.Vertices.Count - 1; index++)
        {
            var previous = polyline.Vertices[index - 1];
            var current = polyline.Vertices[index];
            var next = polyline.Vertices[index + 1];
            var incoming = Direction(previous, current);
            var outgoing = Direction(current, next);
            if (incoming.HasValue && outgoing.HasValue)
            {
                var inDirection = incoming.GetValueOrDefault();
                var outDirection = outgoing.GetValueOrDefault();
                if (Math.Acos(Math.Abs(Math.Clamp(inDirection.X * outDirection.X + inDirection.Y * outDirection.Y, -1d, 1d))) < Math.PI / 6d)
                {
                    var bisector = Normalize(inDirection.X + outDirection.X, inDirection.Y + outDirection.Y);
                    if (bisector.HasValue)
                    {
                        var unit = bisector.GetValueOrDefault();
                        var distanceToPrevious = ScPoint.PreciseDistance(current, previous);
                        var distanceToNext = ScPoint.PreciseDistance(current, next);
                        var shift = Math.Min(distanceToPrevious, distanceToNext) * 0.1;
                        points.Add(new ScPoint(current.PreciseX + unit.X * shift, current.PreciseY + unit.Y * shift, 0d));
                        continue;
                    }
                }
            }

            points.Add(current);
        }

        points.Add(polyline.Vertices[polyline.Vertices.Count - 1]);
        return CopyWithVertices(polyline, points);
    }

    /// <summary>
    /// Works like SmoothGentleCorners, except the bisector is built from unit directions, so uneven
    /// segment lengths do not tilt the shift toward the longer side.
    /// </summary>
    private static ScPolyline SmoothGentleCornersNormalized(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 3)
        {
            return polyline;
        }

        var points = new List<ScPoint> { polyline.Vertices[0] };
        for (var index = 1; index < polyline.Vertices.Count - 1; index++)
        {
            var previous = polyline.Vertices[index - 1];
            var current = polyline.Vertices[index];
            var next = polyline.Vertices[index + 1];
            var incoming = Direction(previous, current);
            var outgoing = Direction(current, next);
            if (incoming.HasValue && outgoing.HasValue)
            {
                var inDirection = incoming.GetValueOrDefault();
                var outDirection = outgoing.GetValueOrDefault();
                if (Math.Acos(Math.Clamp(inDirection.X * outDirection.X + inDirection.Y * outDirection.Y, -1d, 1d)) < Math.PI / 4d)
                {
                    var bisector = Normalize(inDirection.X + outDirection.X, inDirection.Y + outDirection.Y);
                    if (bisector.HasValue)
                    {
                        var unit = bisector.GetValueOrDefault();
                        var shift = Math.Min(ScPoint.PreciseDistance(current, previous), ScPoint.PreciseDistance(current, next)) / 2d;
                        points.Add(new ScPoint(current.PreciseX + unit.X * shift, current.PreciseY + unit.Y * shift, 0d));
                        continue;
                    }
                }
            }

            points.Add(current);
        }

        points.Add(polyline.Vertices[polyline.Vertices.Count - 1]);
        return CopyWithVertices(polyline, points);
    }

    /// <summary>
    /// Creates an open polyline with the source's layer, colour, line type, weight and line type
    /// scale. The closed flag is not carried over.
    /// </summary>
    private static ScPolyline CopyWithVertices(ScPolyline source, IReadOnlyList<ScPoint> vertices)
    {
        var copy = new ScPolyline(vertices, source.LayerName, source.ColorName, source.LineTypeName, source.LineWeight, false, 0f, null, null);
        copy.SetLineTypeScale(source.LineTypeScale);
        return copy;
    }

    private static (double X, double Y)? Direction(ScPoint start, ScPoint end)
    {
        return Normalize(end.PreciseX - start.PreciseX, end.PreciseY - start.PreciseY);
    }

    /// <summary>
    /// Returns a unit vector, or null when the vector is no longer than 1e-9, so callers skip
    /// shifts that have no defined direction.
    /// </summary>
    private static (double X, double Y)? Normalize(double x, double y)
    {
        var length = Math.Sqrt(x * x + y * y);
        if (!(length <= 1e-09))
        {
            return (x / length, y / length);
        }

        return null;
    }

    private static int CountVerticesInside(ScPolyline polyline, ScPolyline boundary)
    {
        return polyline.Vertices.Count(vertex => LotInfoBuilder.PolygonContainsPoint(boundary, vertex));
    }

    /// <summary>
    /// Counts vertices plus segment midpoints inside the boundary. A segment with both ends outside
    /// that cuts across a corner can still register through its midpoint.
    /// </summary>
    private static int CountInsideVerticesAndMidpoints(ScPolyline polyline, ScPolyline boundary)
    {
        var count = CountVerticesInside(polyline, boundary);
        for (var index = 0; index < polyline.Vertices.Count - 1; index++)
        {
            var start = polyline.Vertices[index];
            var end = polyline.Vertices[index + 1];
            var midpoint = new ScPoint((start.PreciseX + end.PreciseX) / 2d, (start.PreciseY + end.PreciseY) / 2d, 0d);
            if (LotInfoBuilder.PolygonContainsPoint(boundary, midpoint))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Counts every intersection of each non-degenerate segment with each boundary edge. Touching a
    /// boundary vertex can count twice, once for each edge meeting there.
    /// </summary>
    private static int CountCrossings(ScPolyline polyline, ScPolyline boundary)
    {
        var count = 0;
        for (var index = 0; index < polyline.Vertices.Count - 1; index++)
        {
            var start = polyline.Vertices[index];
            var end = polyline.Vertices[index + 1];
            if (ScPoint.PreciseDistance(start, end) > 1e-07)
            {
                for (var boundaryIndex = 0; boundaryIndex < boundary.SegmentCount; boundaryIndex++)
                {
                    if (boundary.TryGetSegment(boundaryIndex, out var boundaryStart, out var boundaryEnd) &&
                        TryIntersectSegments(start, end, boundaryStart, boundaryEnd, out _, out _))
                    {
                        count++;
                    }
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Among closed polylines on the alternate layer, a lot-number match wins; otherwise the sole
    /// polyline there if exactly one exists; otherwise null. A blank lot number skips matching and
    /// goes straight to the single-candidate rule.
    /// </summary>
    private static ScPolyline? FindLotOnAlternateLayer(CadDrawing drawing, string lotNumber)
    {
        var candidates = drawing.Entities
            .OfType<ScPolyline>()
            .Where(polyline => polyline.IsClosed && polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (!string.IsNullOrWhiteSpace(lotNumber))
        {
            var match = candidates.FirstOrDefault(polyline => LotNumbersMatch(GetLotNumber(polyline), lotNumber));
            if (match != null)
            {
                return match;
            }
        }

        if (candidates.Count != 1)
        {
            return null;
        }

        return candidates[0];
    }

    /// <summary>
    /// Uses 0.001 per axis; this tolerance governs chaining, vertex matching, extension lookup and
    /// duplicate removal.
    /// </summary>
    private static bool PointsCoincide(ScPoint first, ScPoint second)
    {
        return Math.Abs(first.PreciseX - second.PreciseX) < 0.001 && Math.Abs(first.PreciseY - second.PreciseY) < 0.001;
    }

    /// <summary>
    /// A substring test on the upper-cased text for either keyword, so a keyword inside a longer
    /// word also matches.
    /// </summary>
    private static bool IsRiverDescription(string description)
    {
        return ContainsAnyKeyword(description, new ArrayReadOnlyList<string>(new[] { StringTable.Chi(), StringTable.ChJ() }));
    }

    /// <summary>
    /// A whole-token test: the text is split on spaces, tabs, line breaks, hyphens, underscores and
    /// brackets, and a token must equal one of the listed words, ignoring case.
    /// </summary>
    private static bool IsWaterBodyDescription(string description)
    {
        return ContainsAnyToken(description, new ArrayReadOnlyList<string>(new[]
        {
            StringTable.cjj(), StringTable.cjK(), StringTable.cjk(), StringTable.cjL(), StringTable.cjl(),
            StringTable.cjM(), StringTable.cjm(), StringTable.cjN(), StringTable.cjn(), StringTable.cjO(),
            StringTable.cjo(), StringTable.cjP(), StringTable.cjp(), StringTable.cjQ()
        }));
    }

    /// <summary>
    /// True for a listed whole token, or for the StringTable.Chh() keyword appearing as a substring
    /// anywhere.
    /// </summary>
    private static bool IsRoadDescription(string description)
    {
        return ContainsAnyToken(description, new ArrayReadOnlyList<string>(new[]
               {
                   StringTable.bre(), StringTable.brF(), StringTable.CachedString12877(), StringTable.cjq(), StringTable.cjR(),
                   StringTable.cjr(), StringTable.cjS(), StringTable.cjs(), StringTable.cjT(), StringTable.cjt(),
                   StringTable.auA(), StringTable.cjU(), StringTable.ChF(), StringTable.cju(), StringTable.cjV(),
                   StringTable.cjv(), StringTable.cjW(), StringTable.cjw(), StringTable.cjX(), StringTable.cjx(),
                   StringTable.cjY(), StringTable.cjy(), StringTable.cjZ()
               })) ||
               ContainsAnyKeyword(description, new SingleItemList<string>(StringTable.Chh()));
    }

    /// <summary>
    /// Tries each pattern in order and returns the first capture group that parses as a positive
    /// invariant-culture number. A pattern without a first group yields an empty value, which fails
    /// to parse and is skipped. Falls back to the given width, or to 10 when that is not positive.
    /// </summary>
    private static double ParseRoadWidth(string description, double fallbackWidth)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return fallbackWidth > 0d ? fallbackWidth : 10d;
        }

        foreach (var pattern in new[] { StringTable.cjz(), StringTable.cKA(), StringTable.cKa(), StringTable.cKB(), StringTable.cKb(), StringTable.cKC() })
        {
            var match = Regex.Match(description, pattern);
            if (match.Success &&
                double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var width) &&
                width > 0d)
            {
                return width;
            }
        }

        return fallbackWidth > 0d ? fallbackWidth : 10d;
    }

    /// <summary>
    /// Copies layer, colour, line type, scale and weight from the first existing edge line so new
    /// road edges look like it. With none, it uses the edge layer's settings and a line type scale
    /// of drawing scale / 75, for example 13.33 at scale 1000.
    /// </summary>
    private static RoadEdgeStyle ResolveRoadEdgeStyle(CadDrawing drawing, double drawingScale)
    {
        var existingEdge = drawing.Entities
            .OfType<ScLine>()
            .FirstOrDefault(line => line.LayerName.Equals(StringTable.bnZ(), StringComparison.OrdinalIgnoreCase));
        if (existingEdge != null)
        {
            return new RoadEdgeStyle(
                existingEdge.LayerName,
                existingEdge.ColorName,
                existingEdge.LineTypeName,
                existingEdge.LineTypeScale,
                existingEdge.LineWeight);
        }

        var layer = drawing.Layers.FindLayer(StringTable.bnZ());
        return new RoadEdgeStyle(
            StringTable.bnZ(),
            layer?.ColorName ?? StringTable.bHV(),
            layer?.LineTypeName ?? StringTable.bHv(),
            Math.Max(drawingScale / 75d, 0.01),
            -1f);
    }

    /// <summary>
    /// Upper-casing first and then comparing ignoring case makes the keyword's own casing
    /// irrelevant; blank text never matches.
    /// </summary>
    private static bool ContainsAnyKeyword(string value, IEnumerable<string> keywords)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var upperValue = value.ToUpperInvariant();
        return keywords.Any(keyword => upperValue.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tokens are compared through a case-insensitive set after trimming; blank text never matches.
    /// </summary>
    private static bool ContainsAnyToken(string value, IEnumerable<string> tokens)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var allowedTokens = new HashSet<string>(tokens, StringComparer.OrdinalIgnoreCase);
        return value
            .ToUpperInvariant()
            .Split(new[] { ' ', '\t', '\n', '\r', '-', '_', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(token => allowedTokens.Contains(token.Trim()));
    }

    /// <summary>
    /// Parses the value with the invariant culture and Float style, so a stored "2,5" fails and
    /// returns fallback. A missing sidecar, settings dictionary or key also returns fallback.
    /// </summary>
    private static double ReadSettingDouble(CadNodSidecarData sidecarData, string key, double fallback)
    {
        if (sidecarData != null &&
            sidecarData.Dictionaries.TryGetValue(StringTable.boq(), out var settings) &&
            settings.TryGetValue(key, out var rawValue) &&
            double.TryParse(
                Convert.ToString(rawValue, CultureInfo.InvariantCulture),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value))
        {
            return value;
        }

        return fallback;
    }

    /// <summary>
    /// Writes a summary of the operation to the sidecar value set, then stores the full edge list
    /// for this lot as a JSON array.
    /// </summary>
    private static void RecordOperation(
        CadNodSidecarData sidecarData,
        string lotNumber,
        IReadOnlyList<AdjoiningParcel> definitions,
        string operation,
        int savedCount,
        AdjoiningParcelAutomaticOptions? automaticOptions = null)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.awC(),
            [StringTable.bUY()] = StringTable.cKc(),
            [StringTable.ciS()] = StringTable.bw(),
            [StringTable.bWF()] = StringTable.cKD(),
            [StringTable.Clg()] = operation,
            [StringTable.bR()] = lotNumber,
            [StringTable.cKd()] = definitions.Count.ToString(CultureInfo.InvariantCulture),
            [StringTable.cKE()] = savedCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.bSH()] = StringTable.cKe(),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
        };
        // Flags are stored as lower-case true/false and widths in invariant format, so they read
        // back in any locale.
        if (automaticOptions != null)
        {
            values[StringTable.cKF()] = automaticOptions.AutomaticCreation.ToString().ToLowerInvariant();
            values[StringTable.CB()] = automaticOptions.DrawRiver.ToString().ToLowerInvariant();
            values[StringTable.CC()] = automaticOptions.CreateRiverEasement.ToString().ToLowerInvariant();
            values[StringTable.CD()] = automaticOptions.RiverEasementWidth.ToString(CultureInfo.InvariantCulture);
            values[StringTable.Ce()] = automaticOptions.DrawWaterBody.ToString().ToLowerInvariant();
            values[StringTable.CF()] = automaticOptions.CreateWaterBodyEasement.ToString().ToLowerInvariant();
            values[StringTable.Cf()] = automaticOptions.WaterBodyEasementWidth.ToString(CultureInfo.InvariantCulture);
            values[StringTable.CH()] = automaticOptions.DrawRoad.ToString().ToLowerInvariant();
            values[StringTable.CI()] = automaticOptions.CreateRoadEdge.ToString().ToLowerInvariant();
            values[StringTable.CJ()] = automaticOptions.RoadRightOfWayWidth.ToString(CultureInfo.InvariantCulture);
            values[StringTable.Ck()] = automaticOptions.RunEasementTrimmer.ToString().ToLowerInvariant();
        }

        SidecarStore.StoreValueSet(sidecarData, StringTable.bw(), values, true);
        // Assigns this key with one object per definition of this lot, blank names included,
        // replacing whatever array the previous call stored.
        sidecarData.SeltaNoData[StringTable.cKf()] = new JsonArray(definitions
            .Select(definition => new JsonObject
            {
                [StringTable.bVL()] = lotNumber,
                [StringTable.bVv()] = definition.From,
                [StringTable.bVW()] = definition.To,
                [StringTable.ciy()] = definition.AdjoiningParcel
            })
            .ToArray<JsonNode>());
    }

    /// <summary>
    /// Records a single picked edge with its one-based from and to vertex numbers. It neither
    /// writes the JSON file nor replaces the edge array.
    /// </summary>
    private static void RecordSegmentAssignment(
        CadNodSidecarData sidecarData,
        string lotNumber,
        int fromVertex,
        int toVertex,
        string parcelName,
        string operation)
    {
        SidecarStore.StoreValueSet(
            sidecarData,
            StringTable.bw(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.lE()] = StringTable.awC(),
                [StringTable.bUY()] = StringTable.cKc(),
                [StringTable.ciS()] = StringTable.bw(),
                [StringTable.Clg()] = operation,
                [StringTable.bR()] = lotNumber,
                [StringTable.bu()] = fromVertex.ToString(CultureInfo.InvariantCulture),
                [StringTable.bv()] = toVertex.ToString(CultureInfo.InvariantCulture),
                [StringTable.bD()] = parcelName,
                [StringTable.bSH()] = StringTable.cKG(),
                [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
            },
            true);
    }

    /// <summary>
    /// Stores the options and the created count as typed values rather than strings under one key,
    /// replacing the summary of the previous run.
    /// </summary>
    private static void RecordAutomaticSummary(
        CadNodSidecarData sidecarData,
        AdjoiningParcelAutomaticOptions options,
        int createdCount)
    {
        sidecarData.SeltaNoData[StringTable.cKg()] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.cKH()] = StringTable.cKh(),
            [StringTable.cKI()] = options.DrawRiver,
            [StringTable.cKi()] = options.CreateRiverEasement,
            [StringTable.cKJ()] = options.RiverEasementWidth,
            [StringTable.cKj()] = options.DrawWaterBody,
            [StringTable.cKK()] = options.CreateWaterBodyEasement,
            [StringTable.cKk()] = options.WaterBodyEasementWidth,
            [StringTable.cKL()] = options.DrawRoad,
            [StringTable.cKl()] = options.CreateRoadEdge,
            [StringTable.cKM()] = options.RoadRightOfWayWidth,
            [StringTable.cKm()] = options.RunEasementTrimmer,
            [StringTable.cKN()] = createdCount,
            [StringTable.cKn()] = StringTable.cKO()
        };
    }

    /// <summary>
    /// The shape of each record in the JSON file. Properties are read ignoring case and written
    /// with these exact names.
    /// </summary>
    private sealed class AdjoiningRecordDto
    {
        public string From { get; set; }

        public string To { get; set; }

        public string AdjoiningParcel { get; set; }
    }
}
