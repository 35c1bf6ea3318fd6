/*
 * Turns the lot boundaries in a CAD drawing into lot-description pages, then writes those pages
 * and a summary record back into the drawing and its sidecar. PrepareAsync gathers metadata from
 * sidecar layers and the request, extracts parcels, builds lot entries, resolves boundary
 * corrections, renders the pages and adds status lines. Finish then adds the rendered layers,
 * block definitions and entities to the drawing and stores the summary in the sidecar.
 * GenerateAsync runs the two in sequence. Validate repeats only the parcel extraction and lot
 * search, to report whether the chosen procedure finds any lot.
 */
using App.LotAdjustment;
using CadImport;
using Collections;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using System.Globalization;

namespace Boundary;

public sealed class LotDescriptionService
{
    private readonly LotDescriptionEntryBuilder _lsService;
    private readonly LotDescriptionBuilder _renderingService;
    private readonly LdcBoundaryCalculator _ldcService;

    /// <summary>
    /// Each collaborator is set once here and reused by every call on this instance. A null
    /// argument is replaced by a default instance, so the fields are never null.
    /// </summary>
    public LotDescriptionService (
        LotDescriptionEntryBuilder? lsService = null,
        LotDescriptionBuilder? renderingService = null,
        LdcBoundaryCalculator? ldcService = null)
    {
        _lsService = lsService ?? new LotDescriptionEntryBuilder();
        _renderingService = renderingService ?? new LotDescriptionBuilder(null, null, null);
        _ldcService = ldcService ?? new LdcBoundaryCalculator();
    }

    /// <summary>
    /// End-to-end lot-description build: prepares the lot descriptions and applies them to the drawing.
    /// </summary>
    public async Task<LotDescriptionResult> GenerateAsync (
        CadDrawing document,
        CadNodSidecarData sidecar,
        LotDescriptionRequest request,
        ScPoint sourceLidMarkupInsertionPoint,
        string? drawingDirectory = null,
        string? drawingName = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sidecar);
        ArgumentNullException.ThrowIfNull(request);

        // Finish runs even when preparation fails. It then returns a failure result carrying the
        // prepared error message instead of throwing.
        var prepared = await PrepareAsync(document, sidecar, request, sourceLidMarkupInsertionPoint, drawingDirectory, drawingName);
        return Finish(document, sidecar, request, sourceLidMarkupInsertionPoint, prepared);
    }

    /// <summary>
    /// Succeeds when at least one lot is built for the requested procedure. No warning list is
    /// passed to the lot builder, and nothing is rendered or added to the drawing.
    /// </summary>
    public LotDescriptionValidationResult Validate (
        CadDrawing document,
        LotDescriptionRequest request)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(request);

        var extraction = new global::App.LotAdjustment.ParcelExtractor().ExtractParcels(document);
        var lots = _lsService.BuildLotDescriptions(document, extraction, request.Procedure, null);
        if (lots.Count > 0)
            return LotDescriptionValidationResult.Valid;

        // Only the strata procedure, matched case-insensitively, gets the strata label. Any other
        // procedure text, including an unknown one, gets the standard label.
        var procedureLabel = request.Procedure.Equals(AppGlobals.BLOCK_BUILDER_PROCEDURE_STRATA, StringComparison.OrdinalIgnoreCase)
            ? AppGlobals.STRATA_LOT_PATTERN_LABEL
            : AppGlobals.STANDARD_LOT_PATTERN_LABEL;
        return LotDescriptionValidationResult.Invalid(
            $"No lots were found for selected procedure '{request.Procedure}'. Select a DWG that contains valid {procedureLabel} lot boundaries.");
    }

    /// <summary>
    /// Produces everything Finish needs without adding output entities to the drawing. A drawing
    /// with no lots yields a failure result instead of an exception.
    /// </summary>
    public async Task<LotDescriptionPreparedResult> PrepareAsync (
        CadDrawing document,
        CadNodSidecarData sidecar,
        LotDescriptionRequest request,
        ScPoint sourceLidMarkupInsertionPoint,
        string? drawingDirectory = null,
        string? drawingName = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sidecar);
        ArgumentNullException.ThrowIfNull(request);

        // Runs before metadata collection and parcel extraction, so anything it changes in the
        // document or sidecar is seen by every later step.
        ParcelPrecision.AdjustParcelPrecision(document, sidecar, true, false);

        // Build metadata dictionary from all available sources.
        var metadata = BuildMetadataDictionary(sidecar, request);

        // Extract parcel/survey context.
        var extraction = new global::App.LotAdjustment.ParcelExtractor().ExtractParcels(document);

        // Identify and enrich lots.
        List<string> lsWarnings = [];
        var lots = _lsService.BuildLotDescriptions(document, extraction, request.Procedure, lsWarnings);
        // Validate is called only to obtain its message. It extracts parcels and builds lots a
        // second time, so this failure text matches what Validate reports on its own.
        if (lots.Count == 0)
            return LotDescriptionPreparedResult.Failure(Validate(document, request).Message);

        // Sidecar layers are consulted before the merged metadata; see IsCorrectionEnabled.
        bool correctionsEnabled = IsCorrectionEnabled(sidecar, metadata);
        var correctionsResult = ResolveLotCorrections(document, request, metadata, drawingDirectory, drawingName, correctionsEnabled);

        // Build the lot description pages.
        var buildResult = await _renderingService.BuildDescriptionAsync(document, sidecar, request, metadata, lots, correctionsResult, sourceLidMarkupInsertionPoint);
        // The build result is copied rather than changed in place, so the instance returned by the
        // rendering service is never altered. Duplicates are dropped case-insensitively, and the
        // first spelling of each message is kept.
        if (lsWarnings.Count > 0)
        {
            buildResult = buildResult with
            {
                MissingMetadata = [..buildResult.MissingMetadata.Concat(lsWarnings).Distinct(StringComparer.OrdinalIgnoreCase)]
            };
        }

        // These status lines are appended after the lot-entry warnings. The final order is
        // renderer messages, then lot-entry warnings, then status lines, with later
        // case-insensitive duplicates dropped.
        IReadOnlyList<string> missingMetadata = CollectMissingMetadataWarnings(sidecar, metadata, request, lots, correctionsResult);
        if (missingMetadata.Count > 0)
        {
            buildResult = buildResult with
            {
                MissingMetadata = [..buildResult.MissingMetadata.Concat(missingMetadata).Distinct(StringComparer.OrdinalIgnoreCase)]
            };
        }

        // Succeeded is true and the error message is empty; both the build and the correction
        // resolver are carried to Finish.
        return new LotDescriptionPreparedResult(true, buildResult, correctionsResult, string.Empty);
    }

    /// <summary>
    /// Applies a prepared result to the drawing and sidecar. If preparation failed, or the build or
    /// correction result is missing, it returns a failure without touching either.
    /// </summary>
    public LotDescriptionResult Finish (
        CadDrawing document,
        CadNodSidecarData sidecar,
        LotDescriptionRequest request,
        ScPoint sourceLidMarkupInsertionPoint,
        LotDescriptionPreparedResult prepared)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sidecar);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(prepared);

        if (!prepared.Succeeded || prepared.Build is null || prepared.Conformance is null)
            return LotDescriptionResult.Failure(prepared.ErrorMessage);

        var buildResult = prepared.Build;

        // Template layers are added first, then the output layer, so the layers exist before the
        // block definitions and entities are added.
        foreach (var layer in buildResult.TemplateLayers)
            document.Layers.Add(layer);

        document.Layers.Add(new CadLayer(AppGlobals.BLOCK_LOT_PAGE_OUTPUT_LAYER, AppGlobals.LAYER_COLOR_WHITE, AppGlobals.LAYER_LINETYPE_CONTINUOUS, -1f));
        document.AddBlockDefinitionsAndEntities(
            buildResult.Definitions,
            buildResult.Entities,
            AppGlobals.BLOCK_DRAWING_OUTPUT_DELETE_TAG);

        var conformanceResult = prepared.Conformance;
        // The sidecar is written only after the drawing has received its entities.
        StoreLotDescriptionSidecar(sidecar, request, sourceLidMarkupInsertionPoint, buildResult, conformanceResult);

        // Messages are merged as missing metadata, then missing templates, then conformance
        // messages, keeping the first spelling of each case-insensitive duplicate. The corrections
        // flag needs both conditions: an enabled resolver with 0 applied corrections reports
        // false.
        return new LotDescriptionResult(
            true,
            buildResult.LotsProcessed,
            buildResult.PagesGenerated,
            buildResult.EntitiesGenerated,
            [.. buildResult.MissingMetadata
                .Concat(buildResult.MissingTemplates)
                .Concat(conformanceResult.Messages)
                .Distinct(StringComparer.OrdinalIgnoreCase)],
            conformanceResult.IsEnabled && buildResult.AppliedConformanceCorrections > 0,
            string.Empty);
    }

    /// <summary>
    /// Chooses between three results. With no directory, it returns either a disabled resolver or
    /// an enabled one with empty data and a single directory-required message. With a directory, it
    /// runs the full boundary calculation against the drawing's lot-pattern polylines.
    /// </summary>
    private LdcCorrectionResolver ResolveLotCorrections(
        CadDrawing document,
        LotDescriptionRequest request,
        IReadOnlyDictionary<string, string> metadata,
        string? drawingDirectory,
        string? drawingName,
        bool correctionsEnabled)
    {
        var directory = string.IsNullOrWhiteSpace(drawingDirectory)
            ? string.Empty
            : drawingDirectory;
        // A blank name falls back to the layer constant, so the data file path below always has a
        // base name.
        var normalizedDrawingName = string.IsNullOrWhiteSpace(drawingName)
            ? AppGlobals.LOT_DESCRIPTION_LAYER
            : drawingName;

        var isBlockBuilderProcedure = request.Procedure.Equals(
            AppGlobals.BLOCK_BUILDER_PROCEDURE_STRATA,
            StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(directory))
        {
            if (!correctionsEnabled)
                return LdcCorrectionResolver.CreateDisabled(directory, normalizedDrawingName);

            // Here the directory is empty. Path.Combine with an empty first part returns just the
            // folder name, so the boundary path is a relative folder name.
            return LdcCorrectionResolver.Create(
                directory,
                normalizedDrawingName,
                Path.Combine(directory, AppGlobals.LDC_DRAWING_DATA_FOLDER_NAME),
                Array.Empty<LdcBoundaryData>(),
                new Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, LdcCorrectedSegmentData>(StringComparer.OrdinalIgnoreCase),
                Array.Empty<CorrectedSegment>(),
                new SingleItemList<string>(AppGlobals.LDC_DRAWING_DIRECTORY_REQUIRED_MESSAGE));
        }

        // For example, directory "D" and name "plan" give D joined with "plan" plus the extension
        // constant.
        var ldcFilePath = Path.Combine(directory, normalizedDrawingName + AppGlobals.LDC_DRAWING_DATA_FILE_EXTENSION);
        // Only polylines on the six lot-pattern layers, matched case-insensitively, reach the
        // calculator.
        var polylines = document.Entities.OfType<ScPolyline>().Where(IsLotPatternEntity).ToList();

        return _ldcService.CalculateFromPolylines(
            document,
            polylines,
            metadata,
            ldcFilePath,
            correctionsEnabled,
            isBlockBuilderProcedure);
    }

    /// <summary>
    /// Scans seven sidecar layers in a fixed order, and the first layer holding a non-blank value
    /// for the key decides. Only the false text, in any case, disables corrections. If no layer has
    /// a value, the merged metadata decides with the same comparison.
    /// </summary>
    private static bool IsCorrectionEnabled(
        CadNodSidecarData sidecar,
        IReadOnlyDictionary<string, string> metadata)
    {
        foreach (var layerName in new[]
        {
            AppGlobals.BLOCK_BUILDER_INPUT_LAYER,
            AppGlobals.LS_LEGACY_VTC_REFERENCE_LAYER,
            AppGlobals.LS_LEGACY_VTC_LINE_LAYER,
            AppGlobals.LS_LEGACY_VTC_DATA_OVERLAY_LAYER,
            AppGlobals.LS_LEGACY_VTC_LOT_LAYER,
            AppGlobals.EXISTING_TITLE_BOUNDARY_LAYER,
            AppGlobals.LOT_DESCRIPTION_LAYER
        })
        {
            // Coalesce trims the value, so a padded false text still disables corrections.
            var relevanceConformanceValue = Coalesce(
                SidecarStore.CollectSurveyValues(sidecar, layerName),
                AppGlobals.KEY_BLOCK_RELEVANCE_CONFORMANCE_ENABLED);

            if (!string.IsNullOrWhiteSpace(relevanceConformanceValue))
                return !relevanceConformanceValue.Equals(AppGlobals.FALSE_TEXT, StringComparison.OrdinalIgnoreCase);
        }

        var relevanceConformance = Coalesce(
            metadata,
            AppGlobals.KEY_BLOCK_RELEVANCE_CONFORMANCE_ENABLED);
        return !relevanceConformance.Equals(AppGlobals.FALSE_TEXT, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Despite the name, it always returns status lines rather than only missing-value warnings.
    /// Four lines are always produced, and two more are added when the correction resolver is
    /// enabled.
    /// </summary>
    private static IReadOnlyList<string> CollectMissingMetadataWarnings(
        CadNodSidecarData sidecar,
        IReadOnlyDictionary<string, string> metadata,
        LotDescriptionRequest request,
        IReadOnlyList<PolylineAnnotation> lots,
        LdcCorrectionResolver correctionsResult)
    {
        var warnings = new List<string>();
        // Reads the same conformance key as IsCorrectionEnabled, with the same layer order. The
        // true/false shown in the first line, however, comes from the resolver's IsEnabled, not
        // from this value.
        var (identityValue, identitySource) = ResolveIdentityMetadataWithSource(
            sidecar,
            metadata);
        var (constructDateTime, constructDateTimeSource) = ResolveMetadataWithSource(
            sidecar,
            metadata,
            AppGlobals.KEY_CONSTRUCT_DATE_TIME);
        var utility = Coalesce(
            metadata,
            AppGlobals.KEY_UTILITY,
            AppGlobals.KEY_UTILITY_LEGACY);
        // The approval-procedure key is tried before the procedure property. When both are blank,
        // the line below falls back to the requested procedure.
        var procedure = Coalesce(
            metadata,
            AppGlobals.KEY_APPROVAL_PROCEDURE,
            AppGlobals.JSON_PROPERTY_PROCEDURE);

        warnings.Add($"{AppGlobals.LDC_METADATA_IDENTITY_LABEL}: {(correctionsResult.IsEnabled ? AppGlobals.TRUE_TEXT : AppGlobals.FALSE_TEXT)}, source='{identitySource}', value='{identityValue}'.");
        warnings.Add($"{AppGlobals.LDC_METADATA_CONSTRUCT_DATE_TIME_LABEL}: {(string.IsNullOrWhiteSpace(constructDateTime) ? AppGlobals.LDC_UNKNOWN_VALUE : constructDateTime)}, source='{constructDateTimeSource}'.");
        warnings.Add($"{AppGlobals.JSON_PROPERTY_PROCEDURE}: requested '{request.Procedure}', resolved '{(string.IsNullOrWhiteSpace(procedure) ? request.Procedure : procedure)}'; {AppGlobals.LDC_METADATA_UTILITY_LABEL}: {(string.IsNullOrWhiteSpace(utility) ? AppGlobals.LDC_UNKNOWN_VALUE : utility)}.");
        // Counts are per named layer only. Lots on any other layer are not included in this line.
        warnings.Add("Lots identified: "
            + $"{AppGlobals.LOT_PATTERN_LAYER_1}: {CountLotsOnLayer(lots, AppGlobals.LOT_PATTERN_LAYER_1)}; "
            + $"{AppGlobals.LOT_PATTERN_LAYER_2}: {CountLotsOnLayer(lots, AppGlobals.LOT_PATTERN_LAYER_2)}; "
            + $"{AppGlobals.LOT_PATTERN_LAYER_4}: {CountLotsOnLayer(lots, AppGlobals.LOT_PATTERN_LAYER_4)}; "
            + $"{AppGlobals.LOT_PATTERN_LAYER_3}: {CountLotsOnLayer(lots, AppGlobals.LOT_PATTERN_LAYER_3)}; "
            + $"{AppGlobals.LOT_PATTERN_LAYER_5}: {CountLotsOnLayer(lots, AppGlobals.LOT_PATTERN_LAYER_5)}; "
            + $"{AppGlobals.LOT_PATTERN_LAYER_6}: {CountLotsOnLayer(lots, AppGlobals.LOT_PATTERN_LAYER_6)}.");

        if (correctionsResult.IsEnabled)
        {
            warnings.Add($"Boundary data {(correctionsResult.BoundaryData.Count > 0 ? "loaded" : "not found")}: {correctionsResult.BoundaryData.Count}; boundary file: '{correctionsResult.BoundaryPath}'.");
            // The block-polyline and instruction-section counts come from candidate keys ending
            // with the separator plus layer 5 or layer 6; see CountCandidatesWithSuffix.
            warnings.Add("Boundary corrections: "
                + $"mirrored to lots: {correctionsResult.ResultantLotCorrections.Count}; "
                + $"candidates: {correctionsResult.ResultantLotCorrectionCandidates.Count}; "
                + $"block polylines flagged: {CountCandidatesWithSuffix(correctionsResult, AppGlobals.LOT_PATTERN_LAYER_5)}; "
                + $"instruction sections flagged: {CountCandidatesWithSuffix(correctionsResult, AppGlobals.LOT_PATTERN_LAYER_6)}; "
                + $"block boundary mirrored segments: {correctionsResult.BlockBoundarySegments.Count}; "
                + $"block boundary corrections: {correctionsResult.ConsolidationBoundaryCorrections.Count}.");
        }

        return warnings;
    }

    /// <summary>
    /// Returns the first non-blank conformance value together with the sidecar layer it came from.
    /// Failing that, it uses the request metadata with the request source label. When nothing is
    /// found, it defaults to the true text with the root source label.
    /// </summary>
    private static (string Value, string SourceLocation) ResolveIdentityMetadataWithSource(
        CadNodSidecarData sidecar,
        IReadOnlyDictionary<string, string> requestMetadata)
    {
        foreach (var layerName in new[]
        {
            AppGlobals.BLOCK_BUILDER_INPUT_LAYER,
            AppGlobals.LS_LEGACY_VTC_REFERENCE_LAYER,
            AppGlobals.LS_LEGACY_VTC_LINE_LAYER,
            AppGlobals.LS_LEGACY_VTC_DATA_OVERLAY_LAYER,
            AppGlobals.LS_LEGACY_VTC_LOT_LAYER,
            AppGlobals.EXISTING_TITLE_BOUNDARY_LAYER,
            AppGlobals.LOT_DESCRIPTION_LAYER
        })
        {
            string value = Coalesce(
                SidecarStore.CollectSurveyValues(sidecar, layerName),
                AppGlobals.KEY_BLOCK_RELEVANCE_CONFORMANCE_ENABLED);
            if (!string.IsNullOrWhiteSpace(value))
                return (value, layerName);
        }

        string requestValue = Coalesce(requestMetadata, AppGlobals.KEY_BLOCK_RELEVANCE_CONFORMANCE_ENABLED);
        return string.IsNullOrWhiteSpace(requestValue)
            ? (AppGlobals.TRUE_TEXT, AppGlobals.LDC_ROOT_SOURCE_LOCATION)
            : (requestValue, AppGlobals.TITLE_BLOCK_METADATA_REQUEST_SOURCE);
    }

    /// <summary>
    /// Same lookup order as the identity version but for any key. When nothing is found, it returns
    /// an empty value with the unknown label as its source.
    /// </summary>
    private static (string Value, string SourceLocation) ResolveMetadataWithSource(
        CadNodSidecarData sidecar,
        IReadOnlyDictionary<string, string> requestMetadata,
        string key)
    {
        foreach (var layerName in new[]
        {
            AppGlobals.BLOCK_BUILDER_INPUT_LAYER,
            AppGlobals.LS_LEGACY_VTC_REFERENCE_LAYER,
            AppGlobals.LS_LEGACY_VTC_LINE_LAYER,
            AppGlobals.LS_LEGACY_VTC_DATA_OVERLAY_LAYER,
            AppGlobals.LS_LEGACY_VTC_LOT_LAYER,
            AppGlobals.EXISTING_TITLE_BOUNDARY_LAYER,
            AppGlobals.LOT_DESCRIPTION_LAYER
        })
        {
            string value = Coalesce(
                SidecarStore.CollectSurveyValues(sidecar, layerName),
                key);
            if (!string.IsNullOrWhiteSpace(value))
                return (value, layerName);
        }

        string requestValue = Coalesce(requestMetadata, key);
        return string.IsNullOrWhiteSpace(requestValue)
            ? (string.Empty, AppGlobals.LDC_UNKNOWN_VALUE)
            : (requestValue, AppGlobals.TITLE_BLOCK_METADATA_REQUEST_SOURCE);
    }

    /// <summary>
    /// Layer names are compared case-insensitively; lots on unlisted layers are simply not counted.
    /// </summary>
    private static int CountLotsOnLayer(IEnumerable<PolylineAnnotation> lots, string layerName)
        => lots.Count(lot => lot.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A key counts only when it ends with the separator followed by the suffix. A key equal to the
    /// bare layer name, with no separator, does not match.
    /// </summary>
    private static int CountCandidatesWithSuffix(LdcCorrectionResolver correctionsResult, string suffix)
        => correctionsResult.ResultantLotCorrectionCandidates.Keys
            .Count(key => key.EndsWith(AppGlobals.LDC_CANDIDATE_KEY_SEPARATOR + suffix, StringComparison.OrdinalIgnoreCase));

    private static bool IsLotPatternEntity(ScPolyline polyline)
        => polyline.LayerName.Equals(AppGlobals.LOT_PATTERN_LAYER_1, StringComparison.OrdinalIgnoreCase)
           || polyline.LayerName.Equals(AppGlobals.LOT_PATTERN_LAYER_2, StringComparison.OrdinalIgnoreCase)
           || polyline.LayerName.Equals(AppGlobals.LOT_PATTERN_LAYER_3, StringComparison.OrdinalIgnoreCase)
           || polyline.LayerName.Equals(AppGlobals.LOT_PATTERN_LAYER_4, StringComparison.OrdinalIgnoreCase)
           || polyline.LayerName.Equals(AppGlobals.LOT_PATTERN_LAYER_5, StringComparison.OrdinalIgnoreCase)
           || polyline.LayerName.Equals(AppGlobals.LOT_PATTERN_LAYER_6, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Merges string values from ten sidecar layers in the listed order. A later layer fills a key
    /// only when it is absent or still blank. For example, layer A giving X = "" and layer B giving
    /// X = "7" yields X = "7". Null values are stored as empty strings, and keys are
    /// case-insensitive.
    /// </summary>
    private static Dictionary<string, string> BuildMetadataDictionary(
        CadNodSidecarData sidecar,
        LotDescriptionRequest request)
    {
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var metadataLayerNames = new[]
        {
            AppGlobals.LS_LEGACY_VTC_DATA_OVERLAY_LAYER,
            AppGlobals.EXISTING_TITLE_BOUNDARY_LAYER,
            AppGlobals.TITLE_METADATA_LAYER,
            AppGlobals.LOT_DESCRIPTION_INPUT_LAYER,
            AppGlobals.SURVEY_METADATA_LAYER,
            AppGlobals.PROJECT_METADATA_LAYER,
            AppGlobals.LS_METADATA_LAYER,
            AppGlobals.LS_LEGACY_VTC_LINE_LAYER,
            AppGlobals.LS_LEGACY_VTC_LOT_LAYER,
            AppGlobals.LOT_DESCRIPTION_LAYER
        };
        foreach (var layerName in metadataLayerNames)
        {
            var metadataForLayer = SidecarStore.CollectStringValues(sidecar, layerName);
            foreach (var pair in metadataForLayer)
            {
                if (!metadata.ContainsKey(pair.Key) || string.IsNullOrWhiteSpace(metadata[pair.Key]))
                    metadata[pair.Key] = pair.Value ?? string.Empty;
            }
        }

        // Request values override sidecar values.
        metadata[AppGlobals.JSON_PROPERTY_SURVEY_NUMBER] = request.SurveyNumber;
        // These assignments overwrite unconditionally, so a blank request field replaces a
        // non-blank sidecar value.
        metadata[AppGlobals.JSON_PROPERTY_DATE_APPROVED] = request.DateApproved;
        metadata[AppGlobals.JSON_PROPERTY_DATE_SURVEYED] = request.DateSurveyed;
        metadata[AppGlobals.JSON_PROPERTY_CASE_NUMBER] = request.CaseNumber;
        metadata[AppGlobals.JSON_PROPERTY_PROCEDURE] = request.Procedure;
        metadata[AppGlobals.JSON_PROPERTY_FORM_TYPE] = request.FormType;
        metadata[AppGlobals.JSON_PROPERTY_CLAIMANT_LINES] = request.ClaimantLines;
        metadata[AppGlobals.JSON_PROPERTY_CLAIMANT_TEXT_HEIGHT] = request.ClaimantTextHeight;
        metadata[AppGlobals.JSON_PROPERTY_LOT_NUMBER_LINES] = request.LotNumberLines;
        metadata[AppGlobals.JSON_PROPERTY_LOT_NUMBER_TEXT_HEIGHT] = request.LotNumberTextHeight;

        return metadata;
    }

    /// <summary>
    /// Writes one value set under the lot-description layer, recording the request fields, the
    /// insertion point, build counts and the correction state.
    /// </summary>
    private static void StoreLotDescriptionSidecar(
        CadNodSidecarData sidecar,
        LotDescriptionRequest request,
        ScPoint sourceLidMarkupInsertionPoint,
        LotDescriptionBuildResult buildResult,
        LdcCorrectionResolver conformanceResult)
    {
        SidecarStore.StoreValueSet(
            sidecar,
            AppGlobals.LOT_DESCRIPTION_LAYER,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [AppGlobals.KEY_SOURCE_APPLICATION] = AppGlobals.APPLICATION_NAME,
                [AppGlobals.KEY_OPERATION] = AppGlobals.LOT_DESCRIPTION_OPERATION,
                [AppGlobals.KEY_SIDECAR_KIND] = AppGlobals.SIDECAR_KIND_LOT_DESCRIPTION,
                [AppGlobals.KEY_SIDECAR_LAYER] = AppGlobals.LOT_DESCRIPTION_LAYER,
                [AppGlobals.KEY_SIDECAR_VERSION] = AppGlobals.LOT_DESCRIPTION_SIDECAR_VERSION,
                [AppGlobals.KEY_OUTPUT_KIND] = AppGlobals.LOT_DESCRIPTION_OUTPUT_KIND,
                [AppGlobals.JSON_PROPERTY_SURVEY_NUMBER] = request.SurveyNumber,
                [AppGlobals.JSON_PROPERTY_DATE_APPROVED] = request.DateApproved,
                [AppGlobals.JSON_PROPERTY_DATE_SURVEYED] = request.DateSurveyed,
                [AppGlobals.JSON_PROPERTY_CASE_NUMBER] = request.CaseNumber,
                [AppGlobals.JSON_PROPERTY_PROCEDURE] = request.Procedure,
                [AppGlobals.JSON_PROPERTY_FORM_TYPE] = request.FormType,
                [AppGlobals.JSON_PROPERTY_CLAIMANT_LINES] = request.ClaimantLines,
                [AppGlobals.JSON_PROPERTY_CLAIMANT_TEXT_HEIGHT] = request.ClaimantTextHeight,
                [AppGlobals.JSON_PROPERTY_LOT_NUMBER_LINES] = request.LotNumberLines,
                [AppGlobals.JSON_PROPERTY_LOT_NUMBER_TEXT_HEIGHT] = request.LotNumberTextHeight,
                [AppGlobals.KEY_INSERTION_X] = sourceLidMarkupInsertionPoint.PreciseX.ToString(AppGlobals.COORDINATE_FORMAT, CultureInfo.InvariantCulture),
                [AppGlobals.KEY_INSERTION_Y] = sourceLidMarkupInsertionPoint.PreciseY.ToString(AppGlobals.COORDINATE_FORMAT, CultureInfo.InvariantCulture),
                [AppGlobals.KEY_LOTS_PROCESSED] = buildResult.LotsProcessed.ToString(CultureInfo.InvariantCulture),
                [AppGlobals.KEY_PAGES_GENERATED] = buildResult.PagesGenerated.ToString(CultureInfo.InvariantCulture),
                [AppGlobals.KEY_ENTITIES_GENERATED] = buildResult.EntitiesGenerated.ToString(CultureInfo.InvariantCulture),
                [AppGlobals.KEY_TEMPLATE_FILE_NAME] = buildResult.TemplateFileName,
                [AppGlobals.KEY_LDC_ENABLED] = conformanceResult.IsEnabled.ToString(CultureInfo.InvariantCulture).ToLowerInvariant(),
                [AppGlobals.KEY_APPLIED_CONFORMANCE_CORRECTIONS] = buildResult.AppliedConformanceCorrections.ToString(CultureInfo.InvariantCulture),
                [AppGlobals.KEY_WRITTEN_BY] = AppGlobals.APPLICATION_NAME,
                [AppGlobals.KEY_SCHEMA_VERSION] = AppGlobals.SIDECAR_SCHEMA_VERSION,
                [AppGlobals.KEY_UPDATED_UTC] = DateTimeOffset.UtcNow.ToString(AppGlobals.TIMESTAMP_FORMAT)
            },
            true);
    }

    /// <summary>
    /// Returns the trimmed value of the first key in order whose value exists and is not blank, and
    /// an empty string otherwise. For example, with keys A and B where A = "  " and B = " x ", the
    /// result is "x".
    /// </summary>
    private static string Coalesce(IReadOnlyDictionary<string, string> source, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (source.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return string.Empty;
    }
}
