/*
 * Builds and refreshes a technical-description table in a CAD drawing. The table has a header
 * block, one detail block per closed lot polyline on the table layers, and a closing index or
 * tie-line block. Each detail block lists a tie from the project origin and the bearing and
 * distance of every corner segment. Create sizes everything from the plot scale and text factor
 * and reuses anchor points of any table already drawn. It then either replaces the old table
 * entities under an undo record or adds new ones, and saves placements and a value set into the
 * sidecar data. UpdateTechnicalDescriptionTables rebuilds existing detail blocks in place from
 * their lot-line XData, restacks them under the header, and swaps in the new block definitions.
 * Table blocks are recognised by XData under the StringTable.Cxp() application name, whose first
 * string item names the table kind.
 */
using App.Validation;
using Boundary;
using CadImport;
using CadUndoCommands;
using Collections;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TiePoints;

public sealed class TechnicalDescriptionTableBuilder
{
    public const string TableTypeName = "TdTable";
    public const string TableXDataAppName = "SeltaNoTdTableData";
    public const string TablePlacementsKey = "SeltaNoTdTablePlacements";

    /// <summary>
    /// One shared TableLineBuilder produces the grid lines for every table block through
    /// AppendTableGrid.
    /// </summary>
    private static readonly TableLineBuilder LineBuilder = new();

    /// <summary>
    /// Only closed polylines on these six layers become table lots (IsClosedTablePolyline). The
    /// array order is also the primary sort key in ResolveSourcePolylines, so lots are grouped by
    /// the position of their layer here.
    /// </summary>
    private static readonly string[] TableLayers =
    [
        StringTable.jq(),
        StringTable.jG(),
        StringTable.jF(),
        StringTable.jH(),
        StringTable.jI(),
        StringTable.jJ(),
    ];

    /// <summary>
    /// Both collaborators may be injected. The constructor replaces a null argument with a default
    /// instance, so neither field is ever null.
    /// </summary>
    private readonly SidecarSettingsMapper _settingsMapper;
    private readonly LdcBoundaryCalculator _boundaryCalculator;

    public TechnicalDescriptionTableBuilder(
        SidecarSettingsMapper? settingsMapper = null,
        LdcBoundaryCalculator? boundaryCalculator = null)
    {
        _settingsMapper = settingsMapper ?? new SidecarSettingsMapper();
        _boundaryCalculator = boundaryCalculator ?? new LdcBoundaryCalculator();
    }

    /// <summary>
    /// Builds the whole table for the resolved lot polylines and commits it to the drawing in one
    /// step. It throws ArgumentNullException for a null document, nodData or options. It returns a
    /// failure result, without touching the drawing, when lot information is required but missing
    /// or when no polyline qualifies. Otherwise it returns a success result with counts, messages
    /// and the settings used.
    /// </summary>
    public TechnicalDescriptionTableResult Create(
        CadDrawing document,
        CadNodSidecarData nodData,
        ScPoint insertionPoint,
        SurveyPlottingSettings plottingSettings,
        TechnicalDescriptionTableOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodData);
        ArgumentNullException.ThrowIfNull(options);

        // Runs before LoadProjectInfo and before any polyline is read, so everything below sees
        // the drawing and sidecar data as this call leaves them.
        ParcelPrecision.AdjustParcelPrecision(document, nodData, true, false);
        var projectInfo = LoadProjectInfo(nodData);

        double plotScale = plottingSettings.PlotScale;
        // LoadProjectInfo seeds this key with a default, so the TextFactor fallback only applies
        // when the stored text is blank or does not parse as a number.
        var textMultiplier = GetDouble(projectInfo, StringTable.Chl(), plottingSettings.TextFactor);
        // Every table dimension scales from this one value, floored at 0.001 so no size reaches
        // zero. Example: plot scale 500 and multiplier 2 give font 1.0, so rowHeight is 2, the
        // first column 7, and the other two columns 12 each, for a total width of 31.
        var font = Math.Max(0.001, plotScale * textMultiplier / 1000d);
        var rowHeight = 2d * font;
        var tableWidth = 7d * font;
        var areaTableWidth = 12d * font;
        var cornerTableWidth = 12d * font;
        // The number of decimal places for tie distances falls back to 2 when the project value is
        // not an integer.
        var decimalPlaces = GetInt(projectInfo, StringTable.BNZ(), 2);
        // Settings passed in with the options win over the settings stored in the sidecar data.
        var tableSettings = options.TableSettings ?? _settingsMapper.ReadTableSettings(nodData);
        // Metric mode is switched on either by the project setting or by the command name
        // containing the StringTable.WI() text, compared case-insensitively.
        var useMetric = UsesMetricSystem(projectInfo)
            || options.CommandName.Contains(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
        var sourcePolylines = ResolveSourcePolylines(document, options.SourcePolylines);
        // Counted before any filtering, so the result reports how many lots lacked identity even
        // when such lots are silently dropped below.
        var missingLotInformation = sourcePolylines
            .Where(candidate => !HasLotIdentity(candidate))
            .ToList();
        // In strict mode, a single lot without identity aborts the whole build before any layer,
        // block or entity is created.
        if (options.RequireLotInformation && missingLotInformation.Count > 0)
        {
            return TechnicalDescriptionTableResult.Failure(
                StringTable.CxI(),
                sourcePolylines.Count,
                missingLotInformation.Count);
        }

        // In lenient mode, lots without identity are simply left out of the table.
        if (!options.RequireLotInformation)
        {
            sourcePolylines = sourcePolylines
                .Where(candidate => HasLotIdentity(candidate))
                .ToList();
        }

        // Nothing is left to tabulate. The missing-information count is still reported so the
        // caller can explain why.
        if (sourcePolylines.Count == 0)
        {
            return TechnicalDescriptionTableResult.Failure(
                StringTable.Cxi(),
                0,
                missingLotInformation.Count);
        }

        // Every table entity built below (texts, grid lines, block references) is placed on the
        // StringTable.CHw() layer, so that layer is handed to the drawing's layer collection
        // first.
        document.Layers.A(new CadLayer(
            StringTable.CHw(),
            StringTable.bHV(),
            StringTable.bHv(),
            -1f));

        // Definitions and references are only collected here. They reach the drawing together at
        // the end, either through ReplaceExistingTable or through AddBlockDefinitionsAndEntities.
        var definitions = new List<ScBlockDefinition>();
        var blockReferences = new List<ScEntity>();

        // Anchors of a table already in the drawing are reused, so a rerun keeps blocks where the
        // user left them.
        var existingTable = FindExistingTable(document, rowHeight);
        var hasExistingTable = existingTable.HasExistingTable;
        // Without an existing header, the header sits two rows above the insertion point. Example:
        // insertion Y 100 and rowHeight 2 put the header at Y 104. Its two rows then end at Y 100,
        // where detail stacking starts (see currentY below).
        var headerAnchor = existingTable.HeaderAnchor ?? new ScPoint(
            insertionPoint.PreciseX,
            insertionPoint.PreciseY + (2d * rowHeight),
            0d);

        // Header entities are drawn around a local origin of (0,0). The block reference later
        // moves them to headerAnchor.
        var headerEntities = new List<ScEntity>();
        AppendHeaderEntities(
            headerEntities,
            new ScPoint(0d, 0d, 0d),
            font,
            rowHeight,
            tableWidth,
            areaTableWidth,
            cornerTableWidth,
            SidecarSettingsMapper.MatchesTableSettings(tableSettings));
        AddTableBlock(
            document,
            definitions,
            blockReferences,
            StringTable.CxJ(),
            headerAnchor,
            headerEntities,
            CreateHeaderXData(options.CommandName));

        var showArea = SidecarSettingsMapper.MatchesAreaSettings(tableSettings);
        var showClaimant = SidecarSettingsMapper.MatchesClaimantSettings(tableSettings);
        // Inverted on purpose. When the tie-line setting matches, ties are listed together in the
        // index table built after the loop instead of as a row inside each detail block.
        var showTieRow = !SidecarSettingsMapper.MatchesTieLineSettings(tableSettings);
        var showTableExtras = SidecarSettingsMapper.MatchesTableSettings(tableSettings);
        var tableRows = new List<LotCourse>();
        var tieLines = new List<string>();
        var correctionCount = 0;
        // The correction flag is decided once and used both for the resolver and for the stored
        // value set.
        var useLdcCorrections = ShouldUseLdcCorrections(nodData, projectInfo);
        var correctionResolver = CreateCorrectionResolver(
            document,
            sourcePolylines,
            projectInfo,
            options.ActiveDocumentPath,
            useLdcCorrections);

        // Detail blocks stack downward from the bottom of the header. Each lot lowers currentY by
        // its own table height.
        var currentY = headerAnchor.PreciseY - (2d * rowHeight);
        foreach (var polyline in sourcePolylines)
        {
            // A polyline for which CornerIndexing yields no corners gets no block, no tie entry
            // and no row in the index table.
            var cornerCount = CornerIndexing.GetIndexList(polyline, useMetric).Count;
            if (cornerCount <= 0)
            {
                continue;
            }

            var lotLabel = ResolveLotLabel(polyline, tableSettings);
            var subjectNameLines = new List<string>();
            if (showArea)
            {
                // The area is rounded to a whole number with banker's rounding, so 1234.5 becomes
                // 1234 and 1235.5 becomes 1236. It is formatted with the invariant culture.
                var area = Math.Round(GetPolylineArea(polyline), 0, MidpointRounding.ToEven);
                var lotLineText = string.Concat(
                    StringTable.Cxj(),
                    area.ToString(CultureInfo.InvariantCulture),
                    StringTable.CHx());
                subjectNameLines.Add(lotLineText);
            }

            if (showClaimant)
            {
                subjectNameLines.Add(ResolveClaimantText(polyline, projectInfo));
            }

            // Row layout: row 0 holds the lot label, then the subject lines, then the optional tie
            // row, then one row per corner. Example: area and claimant shown with a tie row gives
            // firstSegmentRow = 1 + 2 + 1 = 4. Five corners then make 9 rows with a height of 9 ×
            // rowHeight.
            var firstSegmentRow = 1 + subjectNameLines.Count + (showTieRow ? 1 : 0);
            var numberRows = firstSegmentRow + cornerCount;
            var tableHeight = rowHeight * numberRows;

            // This key is built the same way as the keys FindExistingTable reads from lot-line
            // XData, which lets a previously placed detail block keep its position.
            var detailKey = GetPlacementKey(polyline.LayerName, polyline.EnsureHandle());
            var detailAnchor = existingTable.DetailAnchors.TryGetValue(detailKey, out var existingDetailAnchor)
                ? existingDetailAnchor
                : new ScPoint(headerAnchor.PreciseX, currentY, 0d);

            var detailEntities = new List<ScEntity>();
            // Only the label row and the subject lines count as header rows. The tie row and the
            // segment rows follow them.
            var headerRows = 1 + subjectNameLines.Count;
            AppendTableGrid(
                detailEntities,
                new ScPoint(0d, 0d, 0d),
                numberRows,
                rowHeight,
                tableWidth,
                areaTableWidth,
                cornerTableWidth,
                headerRows,
                new SingleItemList<int>(headerRows),
                showTableExtras);

            // The label is centred a little below the middle of row 0 (0.55 of a row) and shifted
            // right by one rowHeight. Example at font 1: X = 7 + 6 + 2 = 15, Y = −1.1.
            AppendText(detailEntities, lotLabel, new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 0.55), 0d), font, TextAttachmentPoint.MiddleCenter);
            // Subject line i sits at the same X as the label, in row i + 1, with the same 0.55
            // offset.
            for (var i = 0; i < subjectNameLines.Count; i++)
            {
                AppendText(
                    detailEntities,
                    subjectNameLines[i],
                    new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * (i + 1.55)), 0d),
                    font,
                    TextAttachmentPoint.MiddleCenter);
            }

            // The project origin falls back to (20000, 20000) when the coordinates are missing.
            // The tie always runs from this origin to the polyline's first vertex.
            var origin = GetProjectOrigin(projectInfo);
            var firstVertex = polyline.Vertices[0];
            var tieDistance = MeasureDistance(origin, firstVertex);
            var tieAzimuth = MeasureBearing(origin, firstVertex);
            var lotNumber = ResolveLotNumber(polyline);
            // A correction found for this lot and first vertex can replace the distance and the
            // bearing independently. The count goes up once per matched tie, even if neither flag
            // is set.
            if (correctionResolver.TryGetCorrectionByLotAndPoint(lotNumber, firstVertex, out var correction))
            {
                if (correction.HasDistanceCorrection)
                {
                    tieDistance = correction.Distance;
                }

                if (correction.HasBearingCorrection && correction.Bearing is not null)
                {
                    // The corrected azimuth is passed through GeoMath.RotateBearing together with
                    // the origin and the vertex before it replaces the measured one.
                    tieAzimuth = GeoMath.RotateBearing(correction.Bearing.Azimuth, origin, firstVertex);
                }

                correctionCount++;
            }

            // Every drawn lot contributes its tie to tableRows. That list feeds the index table
            // and decides whether any tie exists at all.
            tableRows.Add(new LotCourse(lotLabel, tieAzimuth, tieDistance));
            if (showTieRow)
            {
                var tieRowIndex = 1 + subjectNameLines.Count;
                var tieRowY = -(rowHeight * (tieRowIndex + 0.5));
                AppendRow(
                    detailEntities,
                    tieRowY,
                    tableWidth,
                    areaTableWidth,
                    cornerTableWidth,
                    font,
                    StringTable.CBp(),
                    FormatBearing(tieAzimuth, projectInfo),
                    string.Concat(FormatDistance(tieDistance, decimalPlaces), StringTable.Cxk()));
            }

            // Corner rows use the same index list as the row count above, so the grid and the text
            // rows line up.
            var corners = CornerIndexing.GetIndexList(polyline, useMetric);
            for (var i = 0; i < corners.Count; i++)
            {
                var edge = CornerIndexing.GetLocatedCornerSegment(polyline, i, useMetric);
                var readout = ResolveSegment(polyline, lotNumber, i, edge.Start, edge.End, projectInfo, correctionResolver, useMetric);
                // ResolveSegment marks a segment with StringTable.CxL() when SegmentCorrector
                // reports a non-default source. Such segments are counted as corrections.
                if (readout.Source.Equals(StringTable.CxL(), StringComparison.OrdinalIgnoreCase))
                {
                    correctionCount++;
                }

                // The row centre is half a row into row i + firstSegmentRow. Example:
                // firstSegmentRow 4 and i 0 give Y = −4.5 × rowHeight.
                var rowY = -(rowHeight * (i + firstSegmentRow + 0.5));
                AppendRow(
                    detailEntities,
                    rowY,
                    tableWidth,
                    areaTableWidth,
                    cornerTableWidth,
                    font,
                    edge.Label,
                    readout.FormattedBearing,
                    string.Concat(readout.FormattedDistance, StringTable.Cxk()));
            }

            // Every entity inside the block gets the lot-line XData as well. AddTableBlock puts
            // the same layout on the definition and the reference, which is how later runs find
            // the block again.
            ApplyLotLineXData(detailEntities, polyline, lotLabel);
            // The block name is built from the polyline's layer and handle, so blocks of different
            // lots get distinct names before the drawing makes them unique.
            AddTableBlock(
                document,
                definitions,
                blockReferences,
                GetLotLineBlockSuffix(polyline),
                detailAnchor,
                detailEntities,
                CreateLotLineXData(polyline, lotLabel));

            // The stack advances even when the block reused a stored anchor. Lots without a stored
            // anchor therefore land where they would have been with default placement.
            currentY -= tableHeight;
        }

        // Polylines qualified but none produced a block (all lacked corners). Only a message is
        // recorded and no closing block is built.
        if (tableRows.Count == 0)
        {
            tieLines.Add(StringTable.Cxl());
        }
        else if (SidecarSettingsMapper.MatchesTieLineSettings(tableSettings))
        {
            var indexAnchor = existingTable.TieLineAnchor ?? new ScPoint(headerAnchor.PreciseX, currentY, 0d);
            var indexEntities = BuildIndexTable(
                tableRows,
                projectInfo,
                font,
                rowHeight,
                tableWidth,
                areaTableWidth,
                cornerTableWidth,
                decimalPlaces,
                showTableExtras,
                tieLines);
            AddTableBlock(
                document,
                definitions,
                blockReferences,
                StringTable.CxM(),
                indexAnchor,
                indexEntities,
                CreateTableXData(StringTable.Cxm(), options.CommandName));
        }
        else
        {
            var tieLineAnchor = existingTable.TieLineAnchor ?? new ScPoint(headerAnchor.PreciseX, currentY, 0d);
            var tieLineEntities = BuildTieLineTable(
                projectInfo,
                font,
                rowHeight,
                tableWidth,
                areaTableWidth,
                cornerTableWidth,
                tieLines);
            AddTableBlock(
                document,
                definitions,
                blockReferences,
                StringTable.CxN(),
                tieLineAnchor,
                tieLineEntities,
                CreateTableXData(StringTable.CxN(), options.CommandName));
        }

        // With an earlier table present, its entities and definitions are replaced under one undo
        // action. Otherwise the new blocks are simply added.
        IReadOnlyList<ScEntity> contents = hasExistingTable
            ? ReplaceExistingTable(document, definitions, blockReferences, options.UndoActionName)
            : document.AddBlockDefinitionsAndEntities(definitions, blockReferences, options.UndoActionName);

        // Counts only block references among the committed entities. The status message uses the
        // total count instead.
        var insertedCount = contents.OfType<ScBlockReference>().Count();
        var resolverMessages = correctionResolver.Messages;
        // Resolver messages come first, followed by tie-line and header warnings, in that order.
        var messages = new List<string>(resolverMessages.Count + tieLines.Count);
        messages.AddRange(resolverMessages);
        messages.AddRange(tieLines);

        // Placements are saved from the freshly built references, so the sidecar reflects the new
        // table and not the replaced one.
        SaveTablePlacements(nodData, blockReferences.OfType<ScBlockReference>());

        // Records the settings, counts, flags and a UTC timestamp of this run under the options'
        // storage node. Boolean values are written as lowercase text.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = options.CommandName,
            [StringTable.bUY()] = StringTable.Cxn(),
            [StringTable.bUZ()] = StringTable.aXm(),
            [StringTable.CAi()] = StringTable.CxO(),
            [StringTable.Cxo()] = string.Join(StringTable.BbF(), TableLayers),
            [StringTable.ih()] = StringTable.CHw(),
            [StringTable.CxP()] = StringTable.Cxp(),
            [StringTable.BnX()] = tableSettings.AreaSettings,
            [StringTable.Bny()] = tableSettings.ClaimantSettings,
            [StringTable.BOA()] = tableSettings.TieLineSettings,
            [StringTable.BOB()] = tableSettings.TableSettings,
            [StringTable.BOc()] = tableSettings.MotherLotNaming,
        };
        values[StringTable.BOE()] = tableSettings.CalloutDrawRectangle.ToString().ToLowerInvariant();
        values[StringTable.BOf()] = tableSettings.CalloutFilletRectangle.ToString().ToLowerInvariant();
        values[StringTable.CxQ()] = sourcePolylines.Count.ToString(CultureInfo.InvariantCulture);
        values[StringTable.Cxq()] = missingLotInformation.Count.ToString(CultureInfo.InvariantCulture);
        values[StringTable.bPC()] = contents.Count.ToString(CultureInfo.InvariantCulture);
        values[StringTable.CxR()] = insertedCount.ToString(CultureInfo.InvariantCulture);
        values[StringTable.Cxr()] = definitions.Count.ToString(CultureInfo.InvariantCulture);
        values[StringTable.CxS()] = correctionCount.ToString(CultureInfo.InvariantCulture);
        values[StringTable.bUM()] = useLdcCorrections ? StringTable.iZ() : StringTable.iy();
        values[StringTable.Cxs()] = hasExistingTable.ToString().ToLowerInvariant();
        values[StringTable.CxT()] = hasExistingTable ? StringTable.aoO() : StringTable.Cxt();
        values[StringTable.CxU()] = correctionResolver.DrawingDirectory;
        values[StringTable.Cxu()] = correctionResolver.DrawingName;
        values[StringTable.CxV()] = string.Join(StringTable.CWp(), messages);
        values[StringTable.Cxv()] = SidecarSettingsMapper.MatchesTieLineSettings(tableSettings) ? StringTable.po() : StringTable.CxW();
        values[StringTable.Cxw()] = (tableRows.Count > 0).ToString().ToLowerInvariant();
        values[StringTable.boR()] = options.CommandName;
        values[StringTable.bSH()] = hasExistingTable ? StringTable.Cxx() : StringTable.CxX();
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture);
        SidecarStore.StoreValueSet(nodData, options.StorageNodeName, values, true);

        // The status text differs between replacing and first creation. The message also embeds
        // the number of source polylines and of committed entities.
        var status = hasExistingTable ? StringTable.Cxy() : StringTable.CxY();
        var message = $"{options.CommandName}{StringTable.CxZ()}{status}{StringTable.Cxz()}{StringTable.CHw()}{StringTable.CWw()}{sourcePolylines.Count}{StringTable.CWX()}{contents.Count}{StringTable.CYA()}";

        return new TechnicalDescriptionTableResult(
            true,
            message,
            sourcePolylines.Count,
            contents.Count,
            missingLotInformation.Count,
            tableSettings,
            messages,
            correctionCount,
            insertedCount,
            hasExistingTable,
            useLdcCorrections);
    }

    /// <summary>
    /// Rebuilds the content of every lot detail block whose polyline still exists, restacks the
    /// blocks and refreshes the index or tie-line block, then swaps in the new definitions. It
    /// returns the number of blocks updated. With changedPolylines, nothing happens unless at least
    /// one placement refers to a changed handle; if one does, every placement is rebuilt, not only
    /// the changed ones. It returns 0 and leaves the drawing untouched when nothing matches.
    /// </summary>
    public int UpdateTechnicalDescriptionTables(CadDrawing document, CadNodSidecarData nodData, IEnumerable<ScPolyline>? changedPolylines = null, string? activeDocumentPath = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(nodData);
        var changedHandles = changedPolylines is null
            ? null
            : new HashSet<string>(changedPolylines
                .Select(polyline => polyline.EnsureHandle())
                .Where(value => !string.IsNullOrWhiteSpace(value)));

        // Any closed polyline with at least three vertices is a candidate here, whatever its
        // layer. When several share a handle, the last one in entity order wins.
        var polylinesByHandle = document.Entities
            .OfType<ScPolyline>()
            .Where(entity => entity.IsClosed && entity.Vertices.Count >= 3)
            .GroupBy(entity => entity.EnsureHandle(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        // Only blocks carrying lot-line XData count. Their top-to-bottom, then left-to-right order
        // becomes the new stacking order.
        var placements = document.Entities
            .OfType<ScBlockReference>()
            .Select(TryCreateLotReference)
            .OfType<LotReference>()
            .OrderByDescending(placement => placement.Reference.InsertionPoint.PreciseY)
            .ThenBy(placement => placement.Reference.InsertionPoint.PreciseX)
            .ToList();
        if (placements.Count == 0 || changedHandles is not null && !placements.Any(placement => changedHandles.Contains(placement.PolylineHandle)))
        {
            return 0;
        }

        var projectInfo = LoadProjectInfo(nodData);
        var tableSettings = _settingsMapper.ReadTableSettings(nodData);
        // Unlike Create, which takes the plot scale from SurveyPlottingSettings, this path reads
        // the scale from project info. It falls back to 1000 for the scale and 2 for the
        // multiplier, which gives font 2 and rowHeight 4.
        var plotScale = GetDouble(projectInfo, StringTable.cp(), 1000d);
        var textMultiplier = GetDouble(projectInfo, StringTable.Chl(), 2d);
        var font = Math.Max(0.001, plotScale * textMultiplier / 1000d);
        var rowHeight = 2d * font;
        var tableWidth = 7d * font;
        var areaTableWidth = 12d * font;
        var cornerTableWidth = 12d * font;
        var decimalPlaces = GetInt(projectInfo, StringTable.BNZ(), 2);
        var showTableExtras = SidecarSettingsMapper.MatchesTableSettings(tableSettings);
        var useLdcCorrections = ShouldUseLdcCorrections(nodData, projectInfo);
        // Metric mode here depends on the project setting alone. There is no command name to
        // consult.
        var useMetric = UsesMetricSystem(projectInfo);
        var correctionResolver = CreateCorrectionResolver(
            document,
            new ArrayReadOnlyList<ScPolyline>(polylinesByHandle.Values.ToArray()),
            projectInfo,
            activeDocumentPath,
            useLdcCorrections);

        // The header anchors the stack. Without one, the first, highest lot block keeps its
        // position and the others stack below it.
        var headerReference = document.Entities
            .OfType<ScBlockReference>()
            .Where(reference => reference.LayerName.Equals(StringTable.CHw(), StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(reference => IsHeaderBlock(reference));
        var anchorX = headerReference is not null
            ? headerReference.InsertionPoint.PreciseX
            : placements[0].Reference.InsertionPoint.PreciseX;
        var currentY = headerReference is null
            ? placements[0].Reference.InsertionPoint.PreciseY
            : headerReference.InsertionPoint.PreciseY - (2d * rowHeight);

        var replacedDefinitions = new Dictionary<string, ScBlockDefinition>(StringComparer.OrdinalIgnoreCase);
        var tableRows = new List<LotCourse>();
        var updatedCount = 0;
        foreach (var placement in placements)
        {
            // A block whose polyline no longer exists is left unchanged and unmoved, and it is not
            // counted.
            if (!polylinesByHandle.TryGetValue(placement.PolylineHandle, out var polyline))
            {
                continue;
            }

            var detail = BuildDetail(
                polyline,
                projectInfo,
                tableSettings,
                font,
                rowHeight,
                tableWidth,
                areaTableWidth,
                cornerTableWidth,
                decimalPlaces,
                showTableExtras,
                correctionResolver,
                useMetric);
            var xData = CreateLotLineXData(polyline, detail.LotLabel);
            var oldDefinition = placement.Reference.Definition;
            // The replacement keeps the old definition's name, base point, description, unit,
            // explode flag and attribute definitions. Only the entities change.
            var newDefinition = new ScBlockDefinition(
                oldDefinition.Name,
                oldDefinition.BasePoint,
                detail.Entities,
                oldDefinition.Description,
                oldDefinition.Unit,
                oldDefinition.AllowExplode,
                oldDefinition.AttributeDefinitions);
            // Keeps the old definition's id and creation time while attaching XData rebuilt from
            // the current lot label.
            newDefinition.RestoreState(oldDefinition.Id, oldDefinition.CreatedAt, xData);
            placement.Reference.ReplaceDefinition(newDefinition);
            placement.Reference.SetXData(xData);
            // Moves the reference by the difference to its stacked slot. Example: insertion (105,
            // 80) and target (100, 96) translate it by (−5, +16).
            placement.Reference.Translate(
                anchorX - placement.Reference.InsertionPoint.PreciseX,
                currentY - placement.Reference.InsertionPoint.PreciseY);
            // Keyed by definition name without regard to case. The final definition swap drops
            // every old definition with one of these names.
            replacedDefinitions[newDefinition.Name] = newDefinition;
            tableRows.Add(detail.TieLineRow);
            currentY -= detail.TableHeight;
            updatedCount++;
        }

        // The index or tie-line block is refreshed only when at least one detail block was
        // rebuilt.
        if (tableRows.Count > 0)
        {
            var indexReference = document.Entities
                .OfType<ScBlockReference>()
                .Where(reference => reference.LayerName.Equals(StringTable.CHw(), StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(IsIndexOrTieLineBlock);
            if (indexReference is not null)
            {
                var oldDefinition = indexReference.Definition;
                // The definition's XData is kept when it carries the table application name.
                // Otherwise the reference's XData is reused.
                var xData = oldDefinition.XData.ApplicationName.Equals(StringTable.Cxp(), StringComparison.OrdinalIgnoreCase)
                    ? oldDefinition.XData
                    : indexReference.XData;
                // Header warnings are collected into a throwaway list here, so they are not
                // reported.
                var entities = SidecarSettingsMapper.MatchesTieLineSettings(tableSettings)
                    ? BuildIndexTable(tableRows, projectInfo, font, rowHeight, tableWidth, areaTableWidth, cornerTableWidth, decimalPlaces, showTableExtras, new List<string>())
                    : BuildTieLineTable(projectInfo, font, rowHeight, tableWidth, areaTableWidth, cornerTableWidth, new List<string>());
                var newDefinition = new ScBlockDefinition(
                    oldDefinition.Name,
                    oldDefinition.BasePoint,
                    entities,
                    oldDefinition.Description,
                    oldDefinition.Unit,
                    oldDefinition.AllowExplode,
                    oldDefinition.AttributeDefinitions);
                newDefinition.RestoreState(oldDefinition.Id, oldDefinition.CreatedAt, xData);
                // The closing block is placed to the right of the full table width plus one
                // rowHeight, level with the header. Example at font 1: 7 + 12 + 12 + 2 = 33 units
                // right of the header.
                var targetX = (headerReference is not null
                        ? headerReference.InsertionPoint.PreciseX
                        : placements[0].Reference.InsertionPoint.PreciseX)
                    + tableWidth + areaTableWidth + cornerTableWidth + rowHeight;
                var targetY = headerReference is not null
                    ? headerReference.InsertionPoint.PreciseY
                    : placements[0].Reference.InsertionPoint.PreciseY + (2d * rowHeight);
                indexReference.ReplaceDefinition(newDefinition);
                indexReference.SetXData(xData);
                indexReference.Translate(
                    targetX - indexReference.InsertionPoint.PreciseX,
                    targetY - indexReference.InsertionPoint.PreciseY);
                replacedDefinitions[newDefinition.Name] = newDefinition;
                updatedCount++;
            }
        }

        // Nothing was rebuilt, so the block definitions stay as they are and the drawing is not
        // marked dirty.
        if (updatedCount == 0)
        {
            return 0;
        }

        // Old definitions with a replaced name are dropped and the new ones are appended. The
        // whole list is then set back on the drawing.
        var definitions = document.BlockDefinitions
            .Where(definition => !replacedDefinitions.ContainsKey(definition.Name))
            .ToList();
        definitions.AddRange(replacedDefinitions.Values);
        document.SetBlockDefinitions(definitions);
        document.MarkDirty();
        return updatedCount;
    }

    /// <summary>
    /// Matches against the six table layers without regard to case.
    /// </summary>
    public static bool IsTableLayerName(string layerName)
    {
        return TableLayers.Any(layer => layer.Equals(layerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True only for a closed polyline with at least three vertices on a table layer. Any other
    /// entity returns false.
    /// </summary>
    public static bool IsClosedTablePolyline(ScEntity entity)
    {
        if (entity is ScPolyline polyline && polyline.IsClosed)
        {
            var vertices = polyline.Vertices;
            if (vertices is not null && vertices.Count >= 3)
            {
                return IsTableLayerName(polyline.LayerName);
            }
        }

        return false;
    }

    /// <summary>
    /// Lot info is checked first, then XData. A blank value, or one equal to StringTable.bPE() (the
    /// value ResolveLotNumber returns when it finds nothing), does not count as an identity.
    /// </summary>
    public static bool HasLotIdentity(ScEntity entity)
    {
        if (LotInfoBuilder.TryReadLotInfo(entity, out var lotInfo)
            && !string.IsNullOrWhiteSpace(lotInfo.LotNumber)
            && !lotInfo.LotNumber.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return TryReadLotNumberFromXData(entity, out var lotNumber)
               && !string.IsNullOrWhiteSpace(lotNumber)
               && !lotNumber.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without an active document path, corrections are disabled outright. Otherwise the resolver
    /// from Calculate is returned unless corrections are on and it holds boundary data; only then
    /// is it recalculated from the given polylines. Its metric flag falls back to a second project
    /// key and then to a default before being compared.
    /// </summary>
    private LdcCorrectionResolver CreateCorrectionResolver(
        CadDrawing document,
        IReadOnlyList<ScPolyline> polylines,
        IReadOnlyDictionary<string, string> projectInfo,
        string? activeDocumentPath,
        bool useLdcCorrections)
    {
        if (string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            return LdcCorrectionResolver.CreateDisabled(string.Empty, string.Empty);
        }

        var resolver = _boundaryCalculator.Calculate(activeDocumentPath, useLdcCorrections);
        if (!useLdcCorrections)
        {
            return resolver;
        }

        if (resolver.BoundaryData.Count == 0)
        {
            return resolver;
        }

        var useMetric = GetValue(
                projectInfo,
                StringTable.apP(),
                GetValue(projectInfo, StringTable.CAP(), StringTable.Wg()))
            .Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
        return _boundaryCalculator.CalculateFromPolylines(document, polylines, projectInfo, activeDocumentPath, useLdcCorrections, useMetric);
    }

    /// <summary>
    /// A non-empty explicit list replaces the drawing's polylines, but it is still filtered to
    /// closed table polylines. Lots are ordered by the index of their layer in TableLayers, then by
    /// padded block number, then by padded lot number.
    /// </summary>
    private static List<ScPolyline> ResolveSourcePolylines(
        CadDrawing document,
        IReadOnlyList<ScPolyline>? sourcePolylines)
    {
        IEnumerable<ScPolyline> candidates = sourcePolylines is null || sourcePolylines.Count <= 0
            ? document.Entities.OfType<ScPolyline>()
            : sourcePolylines;
        return candidates
            .Where(candidate => IsClosedTablePolyline(candidate))
            .OrderBy(polyline => Array.FindIndex(TableLayers, layer => layer.Equals(polyline.LayerName, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(polyline => PadNumbers(ResolveBlockNumber(polyline)))
            .ThenBy(polyline => PadNumbers(ResolveLotNumber(polyline)))
            .ToList();
    }

    /// <summary>
    /// The header is a two-row grid. Row 0 holds the title at 1.1 × font, centred over the second
    /// column. Row 1 holds one caption centred in each column. Example at font 1: captions at X
    /// 3.5, 13 and 25, and Y −3.
    /// </summary>
    private static void AppendHeaderEntities(
        List<ScEntity> entities,
        ScPoint origin,
        double font,
        double rowHeight,
        double tableWidth,
        double areaTableWidth,
        double cornerTableWidth,
        bool showTableExtras)
    {
        AppendTableGrid(entities, origin, 2, rowHeight, tableWidth, areaTableWidth, cornerTableWidth, 1, new SingleItemList<int>(1), showTableExtras);
        AppendText(entities, StringTable.CYa(), new ScPoint(origin.PreciseX + tableWidth + (areaTableWidth / 2d), origin.PreciseY - (rowHeight * 0.5), 0d), font * 1.1, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.aUZ(), new ScPoint(origin.PreciseX + (tableWidth / 2d), origin.PreciseY - (rowHeight * 1.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.bXO(), new ScPoint(origin.PreciseX + tableWidth + (areaTableWidth / 2d), origin.PreciseY - (rowHeight * 1.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.bso(), new ScPoint(origin.PreciseX + tableWidth + areaTableWidth + (cornerTableWidth / 2d), origin.PreciseY - (rowHeight * 1.5), 0d), font, TextAttachmentPoint.MiddleCenter);
    }

    /// <summary>
    /// Wraps TableLayout so that every grid is built on the StringTable.CHw() layer with the same
    /// column widths.
    /// </summary>
    private static void AppendTableGrid(
        List<ScEntity> entities,
        ScPoint origin,
        int numberRows,
        double rowHeight,
        double tableWidth,
        double areaTableWidth,
        double cornerTableWidth,
        int headerRows,
        IReadOnlyCollection<int> horizontalLineIndexes,
        bool showTableExtras)
    {
        entities.AddRange(LineBuilder.BuildLines(new TableLayout(
            origin,
            numberRows,
            rowHeight,
            tableWidth,
            areaTableWidth,
            cornerTableWidth,
            headerRows,
            horizontalLineIndexes,
            showTableExtras,
            StringTable.CHw(),
            StringTable.bhf())));
    }

    /// <summary>
    /// The label is centred in the first column and the bearing in the second. The distance is
    /// right-aligned one font width inside the right edge. Example at font 1: X 3.5, 13 and 30.
    /// </summary>
    private static void AppendRow(
        List<ScEntity> entities,
        double y,
        double tableWidth,
        double areaTableWidth,
        double cornerTableWidth,
        double font,
        string label,
        string bearing,
        string distance)
    {
        AppendText(entities, label, new ScPoint(tableWidth / 2d, y, 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, bearing, new ScPoint(tableWidth + (areaTableWidth / 2d), y, 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, distance, new ScPoint(tableWidth + areaTableWidth + cornerTableWidth - font, y, 0d), font, TextAttachmentPoint.MiddleRight);
    }

    /// <summary>
    /// The height is clamped to the range 0.001 to 1,000,000 before conversion to float. Every text
    /// goes on the table layer with the given attachment point.
    /// </summary>
    private static void AppendText(
        List<ScEntity> entities,
        string value,
        ScPoint position,
        double height,
        TextAttachmentPoint attachmentPoint)
    {
        var text = new ScDText(
            position,
            value,
            ClampTextHeight(height),
            StringTable.CHw(),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f,
            null);
        text.SetAttachmentPoint(attachmentPoint);
        entities.Add(text);
    }

    /// <summary>
    /// Each entity receives its own freshly created CadXData from CreateLotLineXData.
    /// </summary>
    private static void ApplyLotLineXData(
        IEnumerable<ScEntity> entities,
        ScPolyline polyline,
        string lotLabel)
    {
        foreach (var entity in entities)
        {
            entity.SetXData(CreateLotLineXData(polyline, lotLabel));
        }
    }

    /// <summary>
    /// Builds one lot's detail block with the same layout rules as the loop in Create and returns
    /// the entities with their height, label, tie row and correction count. Unlike Create, a
    /// polyline with no corners is not skipped. Its block then holds only the label, subject and
    /// tie rows.
    /// </summary>
    private static TdDetailBuildResult BuildDetail(
        ScPolyline polyline,
        IReadOnlyDictionary<string, string> projectInfo,
        TdTableSettings tableSettings,
        double font,
        double rowHeight,
        double tableWidth,
        double areaTableWidth,
        double cornerTableWidth,
        int decimalPlaces,
        bool showTableExtras,
        LdcCorrectionResolver correctionResolver,
        bool useMetric)
    {
        var showArea = SidecarSettingsMapper.MatchesAreaSettings(tableSettings);
        var showClaimant = SidecarSettingsMapper.MatchesClaimantSettings(tableSettings);
        var showTieRow = !SidecarSettingsMapper.MatchesTieLineSettings(tableSettings);
        var lotLabel = ResolveLotLabel(polyline, tableSettings);
        var subjectNameLines = new List<string>();
        if (showArea)
        {
            var lotLineText = StringTable.Cxj()
                + Math.Round(GetPolylineArea(polyline), 0, MidpointRounding.ToEven).ToString(CultureInfo.InvariantCulture)
                + StringTable.CHx();
            subjectNameLines.Add(lotLineText);
        }

        if (showClaimant)
        {
            subjectNameLines.Add(ResolveClaimantText(polyline, projectInfo));
        }

        var firstSegmentRow = 1 + subjectNameLines.Count + (showTieRow ? 1 : 0);
        var corners = CornerIndexing.GetIndexList(polyline, useMetric);
        var numberRows = firstSegmentRow + corners.Count;
        var tableHeight = rowHeight * numberRows;
        var detailEntities = new List<ScEntity>();
        var headerRows = 1 + subjectNameLines.Count;
        AppendTableGrid(
            detailEntities,
            new ScPoint(0d, 0d, 0d),
            numberRows,
            rowHeight,
            tableWidth,
            areaTableWidth,
            cornerTableWidth,
            headerRows,
            new SingleItemList<int>(headerRows),
            showTableExtras);
        AppendText(detailEntities, lotLabel, new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 0.55), 0d), font, TextAttachmentPoint.MiddleCenter);
        for (var i = 0; i < subjectNameLines.Count; i++)
        {
            AppendText(
                detailEntities,
                subjectNameLines[i],
                new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * (i + 1.55)), 0d),
                font,
                TextAttachmentPoint.MiddleCenter);
        }

        var correctionCount = 0;
        var origin = GetProjectOrigin(projectInfo);
        var firstVertex = polyline.Vertices[0];
        var tieDistance = MeasureDistance(origin, firstVertex);
        var tieAzimuth = MeasureBearing(origin, firstVertex);
        var lotNumber = ResolveLotNumber(polyline);
        if (correctionResolver.TryGetCorrectionByLotAndPoint(lotNumber, firstVertex, out var correction))
        {
            if (correction.HasDistanceCorrection)
            {
                tieDistance = correction.Distance;
            }

            if (correction.HasBearingCorrection && correction.Bearing is not null)
            {
                tieAzimuth = GeoMath.RotateBearing(correction.Bearing.Azimuth, origin, firstVertex);
            }

            correctionCount++;
        }

        if (showTieRow)
        {
            var tieRowIndex = 1 + subjectNameLines.Count;
            var tieRowY = -(rowHeight * (tieRowIndex + 0.5));
            AppendRow(
                detailEntities,
                tieRowY,
                tableWidth,
                areaTableWidth,
                cornerTableWidth,
                font,
                StringTable.CBp(),
                FormatBearing(tieAzimuth, projectInfo),
                FormatDistance(tieDistance, decimalPlaces) + StringTable.Cxk());
        }

        for (var i = 0; i < corners.Count; i++)
        {
            var edge = CornerIndexing.GetLocatedCornerSegment(polyline, i, useMetric);
            var readout = ResolveSegment(polyline, lotNumber, i, edge.Start, edge.End, projectInfo, correctionResolver, useMetric);
            if (readout.Source.Equals(StringTable.CxL(), StringComparison.OrdinalIgnoreCase))
            {
                correctionCount++;
            }

            var rowY = -(rowHeight * (i + firstSegmentRow + 0.5));
            AppendRow(
                detailEntities,
                rowY,
                tableWidth,
                areaTableWidth,
                cornerTableWidth,
                font,
                edge.Label,
                readout.FormattedBearing,
                readout.FormattedDistance + StringTable.Cxk());
        }

        ApplyLotLineXData(detailEntities, polyline, lotLabel);
        return new TdDetailBuildResult(
            detailEntities,
            tableHeight,
            lotLabel,
            new LotCourse(lotLabel, tieAzimuth, tieDistance),
            correctionCount);
    }

    /// <summary>
    /// Row 0 holds the tie-from text, row 1 the project name, row 2 a caption and row 3 the column
    /// captions. Each lot follows from row 4 on. Example: 3 lots give 7 rows. Tie distances use
    /// decimalPlaces, while segment rows elsewhere use GeoMath.ReadPrecision.
    /// </summary>
    private static List<ScEntity> BuildIndexTable(
        IReadOnlyList<LotCourse> rows,
        IReadOnlyDictionary<string, string> projectInfo,
        double font,
        double rowHeight,
        double tableWidth,
        double areaTableWidth,
        double cornerTableWidth,
        int decimalPlaces,
        bool showTableExtras,
        List<string> messages)
    {
        var headerText = ResolveHeaderText(projectInfo, messages);
        var numberRows = Math.Max(4, rows.Count + 4);
        var entities = new List<ScEntity>();
        var origin = new ScPoint(0d, 0d, 0d);
        // Three header rows, with horizontal lines requested at indexes 3 and 4 around the caption
        // row.
        AppendTableGrid(entities, origin, numberRows, rowHeight, tableWidth, areaTableWidth, cornerTableWidth, 3, new ArrayReadOnlyList<int>(new[] { 3, 4 }), showTableExtras);
        AppendText(entities, headerText.TieLineFromText, new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 0.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, headerText.ProjectName, new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 1.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.CYB(), new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 2.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.CgR(), new ScPoint(tableWidth / 2d, -(rowHeight * 3.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.bXO(), new ScPoint(tableWidth + (areaTableWidth / 2d), -(rowHeight * 3.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.bso(), new ScPoint(tableWidth + areaTableWidth + cornerTableWidth - font, -(rowHeight * 3.5), 0d), font, TextAttachmentPoint.MiddleRight);
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            AppendRow(
                entities,
                -(rowHeight * (i + 4.5)),
                tableWidth,
                areaTableWidth,
                cornerTableWidth,
                font,
                FormatIndexLabel(row.LotLabel),
                FormatBearing(row.Azimuth, projectInfo),
                string.Concat(FormatDistance(row.Distance, decimalPlaces), StringTable.Cxk()));
        }

        return entities;
    }

    /// <summary>
    /// Draws only an outer rectangle three rows tall across the full width, with no inner grid. The
    /// three lines of header text sit inside it.
    /// </summary>
    private static List<ScEntity> BuildTieLineTable(
        IReadOnlyDictionary<string, string> projectInfo,
        double font,
        double rowHeight,
        double tableWidth,
        double areaTableWidth,
        double cornerTableWidth,
        List<string> messages)
    {
        var headerText = ResolveHeaderText(projectInfo, messages);
        var width = tableWidth + areaTableWidth + cornerTableWidth;
        var bottom = -(3d * rowHeight);
        var entities = new List<ScEntity>
        {
            CreateTableLine(new ScPoint(0d, 0d, 0d), new ScPoint(width, 0d, 0d)),
            CreateTableLine(new ScPoint(0d, bottom, 0d), new ScPoint(width, bottom, 0d)),
            CreateTableLine(new ScPoint(0d, 0d, 0d), new ScPoint(0d, bottom, 0d)),
            CreateTableLine(new ScPoint(width, 0d, 0d), new ScPoint(width, bottom, 0d)),
        };
        AppendText(entities, headerText.TieLineFromText, new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 0.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, headerText.ProjectName, new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 1.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        AppendText(entities, StringTable.CYb(), new ScPoint(tableWidth + (areaTableWidth / 2d) + rowHeight, -(rowHeight * 2.5), 0d), font, TextAttachmentPoint.MiddleCenter);
        return entities;
    }

    private static ScLine CreateTableLine(ScPoint start, ScPoint end)
    {
        return new ScLine(start, end, StringTable.CHw(), StringTable.bhf(), StringTable.bHv(), -1f);
    }

    /// <summary>
    /// Each reference and the project name take the first non-blank value from a list of project
    /// keys. Each one that stays blank adds a warning to messages. The tie-from text is still
    /// assembled, even from blank parts.
    /// </summary>
    private static TableHeaderText ResolveHeaderText(IReadOnlyDictionary<string, string> projectInfo, List<string> messages)
    {
        var primaryReference = FirstNonBlank(
            GetValue(projectInfo, StringTable.CYC(), string.Empty),
            GetValue(projectInfo, StringTable.CYc(), string.Empty),
            GetValue(projectInfo, StringTable.BrU(), string.Empty),
            GetValue(projectInfo, StringTable.bum(), string.Empty));
        var secondaryReference = FirstNonBlank(
            GetValue(projectInfo, StringTable.CYD(), string.Empty),
            GetValue(projectInfo, StringTable.CYd(), string.Empty),
            GetValue(projectInfo, StringTable.Cjr(), string.Empty),
            GetValue(projectInfo, StringTable.vu(), string.Empty),
            GetValue(projectInfo, StringTable.CYE(), string.Empty));
        var projectName = FirstNonBlank(
            GetValue(projectInfo, StringTable.CjS(), string.Empty),
            GetValue(projectInfo, StringTable.aAf(), string.Empty));
        if (string.IsNullOrWhiteSpace(primaryReference))
        {
            messages.Add(StringTable.CYe());
        }

        if (string.IsNullOrWhiteSpace(secondaryReference))
        {
            messages.Add(StringTable.CYF());
        }

        if (string.IsNullOrWhiteSpace(projectName))
        {
            messages.Add(StringTable.CYf());
        }

        return new TableHeaderText(StringTable.CYG() + primaryReference + StringTable.BBj() + secondaryReference, projectName);
    }

    /// <summary>
    /// Both special labels collapse to StringTable.CdQ(). Labels starting with the
    /// StringTable.bta() prefix lose their first four characters and are trimmed. Any other label
    /// is returned unchanged.
    /// </summary>
    private static string FormatIndexLabel(string lotLabel)
    {
        if (lotLabel.Equals(StringTable.auH(), StringComparison.OrdinalIgnoreCase)
            || lotLabel.Equals(StringTable.CdQ(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.CdQ();
        }

        if (!lotLabel.StartsWith(StringTable.bta(), StringComparison.OrdinalIgnoreCase))
        {
            return lotLabel;
        }

        return lotLabel.Substring(4).Trim();
    }

    /// <summary>
    /// Does nothing for an empty entity list. Otherwise it creates a definition with a unique,
    /// sanitised name prefixed by StringTable.CYg() and a base point at the origin, plus a
    /// reference at the insertion point. Both carry the given XData.
    /// </summary>
    private static void AddTableBlock(
        CadDrawing document,
        List<ScBlockDefinition> definitions,
        List<ScEntity> blockReferences,
        string blockNameSuffix,
        ScPoint insertionPoint,
        IReadOnlyList<ScEntity> entities,
        CadXData xData)
    {
        if (entities.Count == 0)
        {
            return;
        }

        var definition = new ScBlockDefinition(
            document.CreateUniqueBlockName(SanitizeBlockName(StringTable.CYg() + blockNameSuffix)),
            new ScPoint(0d, 0d, 0d),
            entities,
            StringTable.CYH(),
            StringTable.bPT(),
            true,
            null);
        // An empty Guid and a default timestamp are passed, with the XData attached to the
        // definition.
        definition.RestoreState(Guid.Empty, default, xData);
        var reference = new ScBlockReference(
            definition,
            insertionPoint,
            1f,
            0f,
            StringTable.CHw(),
            StringTable.bHx(),
            StringTable.bHv(),
            -1f);
        reference.SetXData(xData);
        definitions.Add(definition);
        blockReferences.Add(reference);
    }

    private static CadXData CreateHeaderXData(string commandName)
    {
        return CreateTableXData(StringTable.CxJ(), commandName);
    }

    /// <summary>
    /// The first item is the table kind, which the recognisers below read as the first code-1000
    /// item. The second item holds the command name or another value.
    /// </summary>
    private static CadXData CreateTableXData(string tableKind, string value)
    {
        return new CadXData
        {
            ApplicationName = StringTable.Cxp(),
            Items = new List<CadXDataItem>
            {
                CadXDataItem.FromString(tableKind),
                CadXDataItem.FromString(value),
            },
        };
    }

    /// <summary>
    /// Index and tie-line blocks are excluded first. A header is then a table-application entity
    /// whose first string item (DXF code 1000) equals the header kind.
    /// </summary>
    private static bool IsHeaderBlock(ScEntity entity)
    {
        if (entity is ScBlockReference reference && IsIndexOrTieLineBlock(reference))
        {
            return false;
        }

        if (entity.XData.ApplicationName.Equals(StringTable.Cxp(), StringComparison.OrdinalIgnoreCase))
        {
            return entity.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue?.Equals(StringTable.CxJ(), StringComparison.OrdinalIgnoreCase) ?? false;
        }

        return false;
    }

    /// <summary>
    /// The kind comes from the reference's XData, else from the definition's, but the application
    /// name is checked on the reference only. Without a matching kind, the method falls back to
    /// block or definition names containing StringTable.CxM() or StringTable.CxN().
    /// </summary>
    private static bool IsIndexOrTieLineBlock(ScBlockReference reference)
    {
        var tableKind = reference.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue
                        ?? reference.Definition.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue;
        if (!reference.XData.ApplicationName.Equals(StringTable.Cxp(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (tableKind is not null
            && (tableKind.Equals(StringTable.Cxm(), StringComparison.OrdinalIgnoreCase)
                || tableKind.Equals(StringTable.CxN(), StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return reference.BlockName.Contains(StringTable.CxM(), StringComparison.OrdinalIgnoreCase)
               || reference.Definition.Name.Contains(StringTable.CxM(), StringComparison.OrdinalIgnoreCase)
               || reference.BlockName.Contains(StringTable.CxN(), StringComparison.OrdinalIgnoreCase)
               || reference.Definition.Name.Contains(StringTable.CxN(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any table-layer entity makes the table count as existing. The first header and the first
    /// index block give their anchors, and lot anchors are keyed like GetPlacementKey; a later
    /// duplicate key overwrites an earlier one.
    /// </summary>
    private static TableAnchors FindExistingTable(CadDrawing document, double rowHeight)
    {
        var entities = GetTableEntities(document).ToList();
        var headerReference = entities.OfType<ScBlockReference>().FirstOrDefault(reference => IsHeaderBlock(reference));
        var indexReference = entities.OfType<ScBlockReference>().FirstOrDefault(IsIndexOrTieLineBlock);
        var detailAnchors = new Dictionary<string, ScPoint>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in entities.OfType<ScBlockReference>())
        {
            if (TryReadLotLineXData(reference, out _, out var layerName, out var handle))
            {
                var key = GetPlacementKey(layerName, handle);
                detailAnchors[key] = reference.InsertionPoint;
            }
        }

        return new TableAnchors(
            entities.Count > 0,
            headerReference?.InsertionPoint,
            indexReference?.InsertionPoint,
            detailAnchors);
    }

    /// <summary>
    /// Marks for removal the definitions referenced by old table blocks and any definition with
    /// table XData. It records undo before removing anything, so the snapshot holds the old state.
    /// It then removes the old entities, keeps the other definitions, appends the new ones and adds
    /// the new references. It returns only the new references.
    /// </summary>
    private static IReadOnlyList<ScEntity> ReplaceExistingTable(
        CadDrawing document,
        IReadOnlyList<ScBlockDefinition> definitions,
        IReadOnlyList<ScEntity> blockReferences,
        string undoActionName)
    {
        // Materialised before the removal loop, so removing entities does not change the sequence
        // being walked.
        var existingEntities = GetTableEntities(document).ToList();
        var removedDefinitionNames = new HashSet<string>();
        foreach (var blockName in existingEntities
                     .OfType<ScBlockReference>()
                     .Select(reference => reference.BlockName)
                     .Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            removedDefinitionNames.Add(blockName);
        }

        foreach (var definition in document.BlockDefinitions.Where(HasTableBlockXData).ToList())
        {
            removedDefinitionNames.Add(definition.Name);
        }

        document.PushUndo(new EntitiesUndoAction(undoActionName, document.Entities, document.BlockDefinitions));
        foreach (var entity in existingEntities)
        {
            document.RemoveEntity(entity);
        }

        var keptDefinitions = document.BlockDefinitions
            .Where(definition => !removedDefinitionNames.Contains(definition.Name) && !HasTableBlockXData(definition))
            .ToList();
        keptDefinitions.AddRange(definitions);
        document.SetBlockDefinitions(keptDefinitions);
        foreach (var entity in blockReferences)
        {
            document.AddEntityInternal(entity);
        }

        return blockReferences;
    }

    private static IEnumerable<ScEntity> GetTableEntities(CadDrawing document)
    {
        return document.Entities.Where(IsTableEntity);
    }

    /// <summary>
    /// An entity belongs to the table only if it is on the table layer and also has table XData or
    /// is a block reference to a table definition.
    /// </summary>
    private static bool IsTableEntity(ScEntity entity)
    {
        if (!entity.LayerName.Equals(StringTable.CHw(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (HasTableXData(entity.XData))
        {
            return true;
        }

        return entity is ScBlockReference reference && IsTableBlockDefinition(reference.Definition);
    }

    /// <summary>
    /// A definition counts by its XData or by its name starting with the StringTable.CYg() prefix
    /// that AddTableBlock gives every table block.
    /// </summary>
    private static bool IsTableBlockDefinition(ScBlockDefinition definition)
    {
        return HasTableBlockXData(definition)
               || definition.Name.StartsWith(StringTable.CYg(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasTableBlockXData(ScBlockDefinition definition)
    {
        return HasTableXData(definition.XData);
    }

    /// <summary>
    /// Accepts the four kinds written by this builder: header, lot line (StringTable.CYh()), index
    /// and tie line.
    /// </summary>
    private static bool HasTableXData(CadXData xData)
    {
        if (!xData.ApplicationName.Equals(StringTable.Cxp(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var tableKind = xData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue;
        return tableKind is not null
               && (tableKind.Equals(StringTable.CxJ(), StringComparison.OrdinalIgnoreCase)
                   || tableKind.Equals(StringTable.CYh(), StringComparison.OrdinalIgnoreCase)
                   || tableKind.Equals(StringTable.Cxm(), StringComparison.OrdinalIgnoreCase)
                   || tableKind.Equals(StringTable.CxN(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Stores the X, Y and Z of each keyed reference under a prefixed key. The whole dictionary
    /// under StringTable.CYi() is replaced, and only when at least one key was produced.
    /// </summary>
    private static void SaveTablePlacements(CadNodSidecarData nodData, IEnumerable<ScBlockReference> references)
    {
        var placements = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in references)
        {
            var key = GetPlacementKey(reference);
            if (!string.IsNullOrWhiteSpace(key))
            {
                placements[PrefixBlockName(key)] = new Dictionary<string, object>
                {
                    [StringTable.brr()] = reference.InsertionPoint.PreciseX,
                    [StringTable.bhY()] = reference.InsertionPoint.PreciseY,
                    [StringTable.CYI()] = reference.InsertionPoint.PreciseZ,
                };
            }
        }

        if (placements.Count > 0)
        {
            nodData.Dictionaries[StringTable.CYi()] = placements;
        }
    }

    /// <summary>
    /// The index and header blocks share fixed keys, and lot blocks are keyed by layer and handle.
    /// Other references give null and are not saved.
    /// </summary>
    private static string? GetPlacementKey(ScBlockReference reference)
    {
        if (IsIndexOrTieLineBlock(reference))
        {
            return BuildKey(StringTable.CHw(), StringTable.Cxm());
        }

        if (IsHeaderBlock(reference))
        {
            return BuildKey(StringTable.CHw(), StringTable.CxJ());
        }

        if (!TryReadLotLineXData(reference, out _, out var layerName, out var handle))
        {
            return null;
        }

        return GetPlacementKey(layerName, handle);
    }

    private static LotReference? TryCreateLotReference(ScBlockReference reference)
    {
        if (!TryReadLotLineXData(reference, out var lotLabel, out var layerName, out var handle))
        {
            return null;
        }

        return new LotReference(reference, lotLabel, layerName, handle);
    }

    /// <summary>
    /// Lot-line XData needs the table application name, at least four items and the lot-line kind
    /// first. It succeeds only with a non-blank layer and handle; the label may be empty. The out
    /// values stay empty strings on failure.
    /// </summary>
    private static bool TryReadLotLineXData(
        ScEntity entity,
        out string lotLabel,
        out string layerName,
        out string handle)
    {
        lotLabel = string.Empty;
        layerName = string.Empty;
        handle = string.Empty;
        if (!entity.XData.ApplicationName.Equals(StringTable.Cxp(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var items = entity.XData.Items;
        if (items.Count < 4 || items[0].StringValue?.Equals(StringTable.CYh(), StringComparison.OrdinalIgnoreCase) != true)
        {
            return false;
        }

        lotLabel = items[1].StringValue ?? string.Empty;
        layerName = items[2].StringValue ?? string.Empty;
        handle = items[3].StringValue ?? string.Empty;
        return !string.IsNullOrWhiteSpace(layerName) && !string.IsNullOrWhiteSpace(handle);
    }

    /// <summary>
    /// Writes the four items in the order TryReadLotLineXData reads them: kind, label, layer and
    /// handle.
    /// </summary>
    private static CadXData CreateLotLineXData(ScPolyline polyline, string lotLabel)
    {
        return new CadXData
        {
            ApplicationName = StringTable.Cxp(),
            Items = new List<CadXDataItem>
            {
                CadXDataItem.FromString(StringTable.CYh()),
                CadXDataItem.FromString(lotLabel),
                CadXDataItem.FromString(polyline.LayerName),
                CadXDataItem.FromHandle(polyline.EnsureHandle()),
            },
        };
    }

    private static string GetLotLineBlockSuffix(ScPolyline polyline)
    {
        return polyline.LayerName + StringTable.CYJ() + polyline.EnsureHandle();
    }

    /// <summary>
    /// The handle gets the StringTable.CYj() prefix unless it already has it. Raw and prefixed
    /// handles therefore yield the same key.
    /// </summary>
    private static string GetPlacementKey(string layerName, string handle)
    {
        var normalizedHandle = handle.StartsWith(StringTable.CYj(), StringComparison.OrdinalIgnoreCase)
            ? handle
            : StringTable.CYj() + handle;
        return BuildKey(layerName, normalizedHandle);
    }

    /// <summary>
    /// Each part is normalised, with its own fallback when blank, and the parts are joined by
    /// StringTable.blp().
    /// </summary>
    private static string BuildKey(string layerName, string handle)
    {
        return NormalizeKeyPart(layerName, StringTable.BDr()) + StringTable.blp() + NormalizeKeyPart(handle, StringTable.CYh());
    }

    private static string PrefixBlockName(string key)
    {
        return StringTable.CYg() + key;
    }

    /// <summary>
    /// Replaces pattern matches in the trimmed name and falls back to StringTable.CYk() when
    /// nothing usable is left.
    /// </summary>
    private static string SanitizeBlockName(string name)
    {
        var sanitized = Regex.Replace(name.Trim(), StringTable.CYK(), StringTable.Bbc());
        if (!string.IsNullOrWhiteSpace(sanitized))
        {
            return sanitized;
        }

        return StringTable.CYk();
    }

    /// <summary>
    /// Corner segments go through SegmentCorrector. A source other than StringTable.bxu() marks the
    /// readout with StringTable.CxL(), and the block number is passed only in metric mode.
    /// Distances are rounded with GeoMath.ReadPrecision, not with the table's decimal places.
    /// </summary>
    private static SegmentReadout ResolveSegment(
        ScPolyline polyline,
        string lotNumber,
        int segmentIndex,
        ScPoint start,
        ScPoint end,
        IReadOnlyDictionary<string, string> projectInfo,
        LdcCorrectionResolver correctionResolver,
        bool useMetric)
    {
        var source = StringTable.CYL();
        var blockNumber = useMetric ? NameFormatter.A(ResolveBlockNumber(polyline)) : string.Empty;
        var measurement = SegmentCorrector.ResolveCorrectedSegment(
            start,
            end,
            polyline.LayerName,
            lotNumber,
            blockNumber,
            segmentIndex,
            polyline.Vertices.Count,
            correctionResolver,
            null);
        if (!measurement.Source.Equals(StringTable.bxu(), StringComparison.OrdinalIgnoreCase))
        {
            source = StringTable.CxL();
        }

        var precision = GeoMath.ReadPrecision(projectInfo);
        return new SegmentReadout(
            measurement.Distance,
            measurement.Azimuth,
            FormatBearing(measurement.Azimuth, projectInfo),
            FormatDistance(measurement.Distance, precision),
            source);
    }

    /// <summary>
    /// Rules apply in order. The StringTable.jG() layer with mother-lot naming, or a lot number
    /// containing StringTable.auH(), gives StringTable.auH(). The StringTable.jH() layer adds the
    /// StringTable.ChL() prefix. The StringTable.jF() layer with a block number, and the
    /// StringTable.jI()/StringTable.jJ() layers, go through NameFormatter.A. Everything else gets
    /// the StringTable.bta() prefix. Results are uppercased except on the jI and jJ layers.
    /// </summary>
    private static string ResolveLotLabel(ScPolyline polyline, TdTableSettings tableSettings)
    {
        var lotNumber = ResolveLotNumber(polyline);
        if (polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase)
            && SidecarSettingsMapper.MatchesMotherLotNaming(tableSettings))
        {
            return StringTable.auH();
        }

        if (lotNumber.Contains(StringTable.auH(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.auH();
        }

        if (polyline.LayerName.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            if (!lotNumber.StartsWith(StringTable.ChL(), StringComparison.OrdinalIgnoreCase))
            {
                return (StringTable.ChL() + lotNumber).ToUpperInvariant();
            }

            return lotNumber.ToUpperInvariant();
        }

        if (polyline.LayerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            var blockNumber = ResolveBlockNumber(polyline);
            if (!string.IsNullOrWhiteSpace(blockNumber))
            {
                return NameFormatter.A(polyline.LayerName, lotNumber, blockNumber).ToUpperInvariant();
            }
        }

        if (polyline.LayerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase)
            || polyline.LayerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            return NameFormatter.A(polyline.LayerName, lotNumber, (string?)null);
        }

        if (!lotNumber.StartsWith(StringTable.bta(), StringComparison.OrdinalIgnoreCase))
        {
            return (StringTable.bta() + lotNumber).ToUpperInvariant();
        }

        return lotNumber.ToUpperInvariant();
    }

    /// <summary>
    /// Lot info wins unless blank or equal to StringTable.bPE(). XData comes next. With neither,
    /// StringTable.bPE() is returned. Found values are cleaned by CleanLotNumber.
    /// </summary>
    private static string ResolveLotNumber(ScEntity entity)
    {
        if (LotInfoBuilder.TryReadLotInfo(entity, out var lotInfo)
            && !string.IsNullOrWhiteSpace(lotInfo.LotNumber)
            && !lotInfo.LotNumber.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase))
        {
            return CleanLotNumber(lotInfo.LotNumber);
        }

        if (!TryReadLotNumberFromXData(entity, out var lotNumber))
        {
            return StringTable.bPE();
        }

        return CleanLotNumber(lotNumber);
    }

    /// <summary>
    /// The first JSON-looking XData string decides the result. Its first listed property holding a
    /// string is taken, and a blank value makes the method return false without looking further.
    /// Without any JSON hit, the first string not equal to StringTable.bSu() is used.
    /// </summary>
    private static bool TryReadLotNumberFromXData(ScEntity entity, out string lotNumber)
    {
        lotNumber = string.Empty;
        var values = GetXDataStrings(entity);
        foreach (var value in values)
        {
            if (TryReadJsonString(
                    value,
                    new ArrayReadOnlyList<string>(new[]
                    {
                        StringTable.bVL(),
                        StringTable.cS(),
                        StringTable.bVl(),
                        StringTable.aKM(),
                        StringTable.WJ(),
                    }),
                    out var jsonValue))
            {
                lotNumber = jsonValue ?? string.Empty;
                return !string.IsNullOrWhiteSpace(lotNumber);
            }
        }

        lotNumber = values.FirstOrDefault(value => !value.Equals(StringTable.bSu(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        return !string.IsNullOrWhiteSpace(lotNumber);
    }

    /// <summary>
    /// Lot info is tried first, then XData strings after the first one that start with neither
    /// StringTable.aur() nor the JSON opener. Then three project keys are tried, and
    /// StringTable.BBk() is the last resort.
    /// </summary>
    private static string ResolveClaimantText(
        ScEntity entity,
        IReadOnlyDictionary<string, string> projectInfo)
    {
        if (LotInfoBuilder.TryReadLotInfo(entity, out var lotInfo)
            && !string.IsNullOrWhiteSpace(lotInfo.Claimant)
            && !lotInfo.Claimant.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase))
        {
            return lotInfo.Claimant.Trim();
        }

        var xDataClaimant = GetXDataStrings(entity)
            .Skip(1)
            .FirstOrDefault(value => !value.StartsWith(StringTable.aur(), StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith(StringTable.Bbh(), StringComparison.Ordinal)) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(xDataClaimant))
        {
            return xDataClaimant.Trim();
        }

        return FirstNonBlank(
            GetValue(projectInfo, StringTable.bTb(), string.Empty),
            GetValue(projectInfo, StringTable.vv(), string.Empty),
            GetValue(projectInfo, StringTable.bTC(), string.Empty),
            StringTable.BBk());
    }

    /// <summary>
    /// The first XData string with a known prefix decides the result. For the StringTable.bVk()
    /// prefix, the first eight characters are cut, and a string of eight characters or fewer gives
    /// an empty result. For the StringTable.aur() prefix, pattern matches are removed.
    /// </summary>
    private static string ResolveBlockNumber(ScEntity entity)
    {
        if (LotInfoBuilder.TryReadLotInfo(entity, out var lotInfo)
            && !string.IsNullOrWhiteSpace(lotInfo.BlockNumber))
        {
            return NameFormatter.A(lotInfo.BlockNumber);
        }

        foreach (var value in GetXDataStrings(entity))
        {
            if (value.StartsWith(StringTable.bVk(), StringComparison.OrdinalIgnoreCase))
            {
                return value.Length <= 8
                    ? string.Empty
                    : NameFormatter.A(value.Substring(8));
            }

            if (value.StartsWith(StringTable.aur(), StringComparison.OrdinalIgnoreCase))
            {
                return NameFormatter.A(Regex.Replace(value, StringTable.CIs(), string.Empty, RegexOptions.IgnoreCase));
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the trimmed, non-blank string items (DXF code 1000) in XData order.
    /// </summary>
    private static List<string> GetXDataStrings(ScEntity entity)
    {
        return entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select(item => item.StringValue!.Trim())
            .ToList();
    }

    /// <summary>
    /// Only text starting with StringTable.Bbh() is parsed. The first listed property with a string
    /// value wins. Malformed JSON, and a root that is not an object (TryGetProperty throws for it),
    /// both end in the catch and return false.
    /// </summary>
    private static bool TryReadJsonString(string text, IReadOnlyList<string> propertyNames, out string? result)
    {
        result = null;
        if (!text.StartsWith(StringTable.Bbh(), StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            foreach (var propertyName in propertyNames)
            {
                if (document.RootElement.TryGetProperty(propertyName, out var element)
                    && element.ValueKind == JsonValueKind.String)
                {
                    result = element.GetString();
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Precedence from lowest to highest: seeded defaults, then the listed sections in order (later
    /// ones overwrite earlier ones), then the StringTable.boq() dictionary (it only fills keys that
    /// are still missing), then KeyValueData, which overwrites everything. Keys are compared
    /// without regard to case.
    /// </summary>
    private static Dictionary<string, string> LoadProjectInfo(CadNodSidecarData nodData)
    {
        var projectInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.BNZ()] = StringTable.aZr(),
            [StringTable.Bnb()] = StringTable.bPM(),
            [StringTable.BnX()] = StringTable.pM(),
            [StringTable.cp()] = StringTable.mh(),
            [StringTable.Chl()] = StringTable.aZr(),
        };
        foreach (var section in new[]
                 {
                     StringTable.pl(),
                     StringTable.aYc(),
                     StringTable.bOB(),
                     StringTable.bOb(),
                     StringTable.axi(),
                     StringTable.aXm(),
                     StringTable.axk(),
                     StringTable.axl(),
                 })
        {
            foreach (var pair in SidecarStore.CollectStringValues(nodData, section))
            {
                projectInfo[pair.Key] = pair.Value;
            }
        }

        if (nodData.Dictionaries.TryGetValue(StringTable.boq(), out var storedValues))
        {
            foreach (var pair in storedValues)
            {
                projectInfo.TryAdd(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? string.Empty);
            }
        }

        foreach (var pair in nodData.KeyValueData)
        {
            projectInfo[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        return projectInfo;
    }

    private static string FormatBearing(double azimuth, IReadOnlyDictionary<string, string> projectInfo)
    {
        return GeoMath.FormatQuadrantBearing(azimuth, projectInfo);
    }

    private static double MeasureBearing(ScPoint start, ScPoint end)
    {
        return GeoMath.Bearing(start, end);
    }

    private static double MeasureDistance(ScPoint start, ScPoint end)
    {
        return GeoMath.Distance(start, end);
    }

    /// <summary>
    /// Shoelace formula over straight edges, including the closing edge back to vertex 0. The
    /// absolute value makes the result independent of winding. Example: the square (0,0), (10,0),
    /// (10,10), (0,10) gives 0 + 100 + 100 + 0 = 200, halved to 100.
    /// </summary>
    private static double GetPolylineArea(ScPolyline polyline)
    {
        if (polyline.Vertices.Count < 3)
        {
            return 0d;
        }

        var doubledArea = 0d;
        for (var i = 0; i < polyline.Vertices.Count; i++)
        {
            var current = polyline.Vertices[i];
            var next = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
            doubledArea += (current.PreciseX * next.PreciseY) - (next.PreciseX * current.PreciseY);
        }

        return Math.Abs(doubledArea) / 2d;
    }

    /// <summary>
    /// The first key gives Y and the second gives X. Both default to 20000 when missing or
    /// unparseable.
    /// </summary>
    private static ScPoint GetProjectOrigin(IReadOnlyDictionary<string, string> projectInfo)
    {
        var originY = GetDouble(projectInfo, StringTable.BrT(), 20000d);
        return new ScPoint(GetDouble(projectInfo, StringTable.Brt(), 20000d), originY, 0d);
    }

    private static string FormatDistance(double distance, int decimalPlaces)
    {
        return GeoMath.FormatRounded(distance, decimalPlaces);
    }

    /// <summary>
    /// The first listed section holding a non-blank value decides. Corrections are on unless that
    /// value equals StringTable.iy(). With no section value, project info decides, defaulting to
    /// on.
    /// </summary>
    private static bool ShouldUseLdcCorrections(CadNodSidecarData nodData, IReadOnlyDictionary<string, string> projectInfo)
    {
        foreach (var section in new[]
                 {
                     StringTable.bVh(),
                     StringTable.axk(),
                     StringTable.bOb(),
                     StringTable.pl(),
                     StringTable.axi(),
                     StringTable.aYc(),
                     StringTable.aXm(),
                     StringTable.CWu(),
                     StringTable.axl(),
                 })
        {
            var value = GetValue(SidecarStore.CollectSurveyValues(nodData, section), StringTable.bUM(), string.Empty);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return !value.Equals(StringTable.iy(), StringComparison.OrdinalIgnoreCase);
            }
        }

        return !GetValue(projectInfo, StringTable.bUM(), StringTable.iZ()).Equals(StringTable.iy(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Values are trimmed. A missing or whitespace-only value yields the fallback.
    /// </summary>
    private static string GetValue(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value.Trim();
    }

    /// <summary>
    /// The invariant culture is tried first, then the current culture with thousands separators
    /// allowed. The fallback is used only when both parses fail.
    /// </summary>
    private static double GetDouble(IReadOnlyDictionary<string, string> values, string key, double fallback)
    {
        var text = GetValue(values, key, string.Empty);
        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && !double.TryParse(text, styles, CultureInfo.CurrentCulture, out value))
        {
            return fallback;
        }

        return value;
    }

    private static int GetInt(IReadOnlyDictionary<string, string> values, string key, int fallback)
    {
        if (!int.TryParse(GetValue(values, key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }

        return value;
    }

    private static bool UsesMetricSystem(IReadOnlyDictionary<string, string> projectInfo)
    {
        return GetValue(projectInfo, StringTable.apP(), string.Empty).Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two pattern removals, each followed by trimming. A null value becomes an empty string.
    /// </summary>
    private static string CleanLotNumber(string? value)
    {
        var withoutPrefix = Regex.Replace(value ?? string.Empty, StringTable.CYl(), string.Empty, RegexOptions.IgnoreCase).Trim();
        return Regex.Replace(withoutPrefix, StringTable.CYM(), string.Empty, RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// After a pattern removal and uppercasing, each match of StringTable.m() is left-padded with
    /// '0' to 12 characters. Example: a match "7" becomes "000000000007", so matches of different
    /// lengths line up for string ordering.
    /// </summary>
    private static string PadNumbers(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = Regex.Replace(value, StringTable.CYm(), string.Empty, RegexOptions.IgnoreCase).Trim().ToUpperInvariant();
        return Regex.Replace(normalized, StringTable.m(), match => match.Value.PadLeft(12, '0'));
    }

    /// <summary>
    /// Uppercases the value, replaces pattern matches and trims underscores, then caps the result
    /// at 100 characters. A result that ends up blank gives the fallback.
    /// </summary>
    private static string NormalizeKeyPart(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var normalized = Regex.Replace(value.Trim().ToUpperInvariant(), StringTable.CYN(), StringTable.Bbc()).Trim('_');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return fallback;
        }

        if (normalized.Length <= 100)
        {
            return normalized;
        }

        return normalized.Substring(0, 100);
    }

    private static string FirstNonBlank(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Keeps text heights between 0.001 and 1,000,000 before narrowing them to float.
    /// </summary>
    private static float ClampTextHeight(double height)
    {
        return (float)Math.Clamp(height, 0.001, 1e6);
    }
}
