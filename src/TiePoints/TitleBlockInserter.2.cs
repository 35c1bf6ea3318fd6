/*
 * Inserts a title block from a support drawing into an in-memory CAD drawing, and can add a
 * scale-bar drawing picked from the plot scale. InsertTitleBlockAsync first checks the plot
 * settings. It then resolves the title-block name from sidecar data, global settings and the
 * workflow registry JSON. Earlier title-block references can be removed before the support drawing
 * is loaded and its attribute-definition text is filtered. The result is a scaled block reference
 * added as one undoable step. Telemetry is written back into the sidecar data. Registry and
 * settings JSON are read from disk again on every lookup, and nothing parsed is kept between
 * calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Globalization;
using Alignment;
using CadImport;
using Collections;
using Geometry;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Resources;
using GalriNor.App.Services;
using GalriNor.App.Services.Survey;
using static GalriNor.App.Resources.UiTextKeys;

namespace TiePoints;

/// <summary>
/// Each collaborator left null is replaced by a fresh instance or by SupportFileLocator.Shared, so
/// a parameterless instance works against the shared support-file root.
/// </summary>
public sealed class TitleBlockInserter(CadHost? cadHost = null, SupportFileLocator? appSettings = null, TitleBlockBuilder? titleBlockBuilder = null, SupportDrawingLoader? supportDrawingLoader = null, SupportDrawingResolver? supportDrawingResolver = null)
{
    private const double TitleBlockScale = 1.5;

    private readonly CadHost _cadHost = cadHost ?? new CadHost();
    private readonly SupportFileLocator _appSettings = appSettings ?? SupportFileLocator.Shared;
    private readonly TitleBlockBuilder _titleBlockBuilder = titleBlockBuilder
        ?? new TitleBlockBuilder(null, null);
    /// <summary>
    /// The default resolver uses the same locator the class keeps in _appSettings, so support
    /// drawings and registry files resolve against one root.
    /// </summary>
    private readonly SupportDrawingResolver _supportResolver = supportDrawingResolver
        ?? new SupportDrawingResolver(appSettings ?? SupportFileLocator.Shared);
    private readonly SupportDrawingLoader _supportDrawingLoader = supportDrawingLoader
        ?? new SupportDrawingLoader(null);
    /// <summary>
    /// Search order for sidecar lookups: ReadContainerValue and ReadSidecarValue return the first
    /// non-blank hit, so a value in an earlier container hides the same key further down.
    /// </summary>
    private static readonly string[] SidecarContainers =
    [
        PrimarySidecarContainer,
        DrawingSidecarContainer,
        AppSettingsCamelCasePattern,
        SurveySidecarContainer,
        SupportDrawingSidecarMetadataKeys.WorkflowContainer,
        SupportDrawingSidecarMetadataKeys.ActiveWorkflowContainer,
        SupportDrawingSidecarMetadataKeys.GlobalSettingsContainer,
        SupportDrawingSidecarMetadataKeys.AppSettingsContainer,
        PlottingSidecarContainer,
        ProjectSidecarContainer,
        LegacySidecarContainer
    ];
    /// <summary>
    /// Subset of SidecarContainers that ReadContainerValue skips unless the preferred workflow node
    /// is itself one of these names; such a node also lifts the built-in name filter in
    /// ResolveTitleBlockName.
    /// </summary>
    private static readonly string[] CommandContainers =
    [
        SupportDrawingSidecarMetadataKeys.WorkflowContainer,
        SupportDrawingSidecarMetadataKeys.ActiveWorkflowContainer,
        SupportDrawingSidecarMetadataKeys.GlobalSettingsContainer,
        SupportDrawingSidecarMetadataKeys.AppSettingsContainer
    ];

    /// <summary>
    /// Chèn khung tên vào bản vẽ in-memory:
    /// - dùng toàn bộ entity model-space của DWG nguồn làm BlockDefinition/BlockReference
    /// Trả về kết quả.
    /// </summary>
    public async Task<TitleBlockInsertionResult> InsertTitleBlockAsync(
        CadDrawing doc,
        CadNodSidecarData sidecarData,
        SurveyPlottingSettings settings,
        CommandOptions options)
    {
        // Only doc and sidecarData are checked; settings and options are dereferenced directly
        // below.
        ArgumentNullException.ThrowIfNull(doc, nameof(doc));
        ArgumentNullException.ThrowIfNull(sidecarData, nameof(sidecarData));

        // The three guards return failure results rather than throwing, and they run before
        // anything in doc is touched.
        if (!settings.HasCenter)
        {
            return TitleBlockInsertionResult.Failed("Chưa có tâm trục nên khung tên riêng lẻ chưa được thêm vào bố cục.");
        }

        // A plot scale whose source is "default", in any letter case, counts as not yet saved when
        // the options demand a saved one.
        if (options.RequireSavedPlotScale && settings.PlotScaleSource.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            return TitleBlockInsertionResult.Failed("Chưa lưu tỉ lệ plot ở thao tác trước nên khung tên riêng lẻ chưa được thêm vào bố cục.");
        }

        // Rejects NaN, infinities, zero and negatives, so the division by 1000 and the scale-bar
        // factor later always get a finite positive scale.
        if (!double.IsFinite(settings.PlotScale) || settings.PlotScale <= 0)
        {
            return TitleBlockInsertionResult.Failed("Tỉ lệ plot hiện tại không hợp lệ.");
        }

        // The resolved name drives the support lookup, the block name, the cleanup name set and
        // the scale-bar offset lookup.
        var resolvedWorkflowNodeName = ResolveTitleBlockName(sidecarData, options.WorkflowNodeName);
        var resolvedSupport = _supportResolver.ResolveSupportDrawing(resolvedWorkflowNodeName);

        // The failure message joins localized fragments, the resolved name and the support root,
        // then appends the resolver's own missing-file text.
        if (!resolvedSupport.Exists)
        {
            var resolveMsg = $"{GetText(UiTextKeys.TitleBlockInsertionTemplatePrefix)}{resolvedWorkflowNodeName}{GetText(UiTextKeys.TitleBlockInsertionTemplateSupport)}{_appSettings.SupportFilesRoot}{GetText(UiTextKeys.TitleBlockInsertionTemplateDwgName)}";
            return TitleBlockInsertionResult.Failed(resolveMsg + resolvedSupport.BuildMissingMessage());
        }

        // Cleanup runs only once the support drawing is known to exist, and it runs before
        // loading. RemoveEntitiesWithUndo records it as its own undo step, separate from the
        // insertion below.
        var cleanupDeleted = options.CleanupExistingReferences
            ? RemoveExistingTitleBlocks(doc, resolvedWorkflowNodeName, settings.PlotScale)
            : 0;

        // Loaded with the default cancellation token, so the load cannot be cancelled from here.
        var support = await _supportDrawingLoader.LoadAsync(resolvedSupport, default);
        var supportSourcePath = support.SourceFilePath;
        var attributeDefinitions = support.ModelSpaceAttributeDefinitions;
        // Drops model-space text that matches an attribute definition from the block geometry and
        // may add one static title text. The attribute definitions themselves still go into the
        // block definition unchanged.
        var titleBlockPolicy = ApplyConfigureDrawingTitleBlockPolicy(
            support.Entities,
            support.ModelSpaceAttributeDefinitions,
            resolvedSupport);

        // The block is named after the resolved name plus the resource suffix, with its base point
        // at the origin. BuildWorkflowTitleBlockNames lists the same name, so a later cleanup
        // finds this reference.
        var titleBlockBlockDef = new ScBlockDefinition($"{resolvedWorkflowNodeName}{SupportDrawingResourceSuffix}",
            new ScPoint(0, 0, 0),
            titleBlockPolicy.Entities,
            options.Description,
            Neutral,
            true,
            attributeDefinitions);

        // Support layers are merged into doc through Upsert before the block is added, so repeated
        // insertions update existing layers rather than adding new ones.
        foreach (var layer in support.Layers)
        {
            doc.Layers.Upsert(layer);
        }

        // xác định vị trí thực tế + scale của khung tên
        var insertionPoint = PlotScaleCalculator.GetEffectiveCenter(settings);
        // Plot scale is divided by 1000 to get the block scale: 1:500 gives 0.5 and 1:2000 gives
        // 2.0. The validation above rules out NaN and non-positive input, so NormalizeScale can
        // only clamp, e.g. 0.05 gives 0.00005, which becomes 0.0001.
        var baseBlockScale = settings.PlotScale / 1000.0;
        // Attribute values are built against the caller's WorkflowNodeName, not the resolved
        // title-block name.
        var attributeResult = _titleBlockBuilder.BuildTitleBlockAttributes(
            titleBlockBlockDef,
            sidecarData,
            settings,
            doc,
            null,
            options.WorkflowNodeName);
        // When a static title replaced the TBINFO definition text, the matching attribute
        // references are blanked and hidden so the title is not shown twice.
        var titleBlockAttributeReferences = ApplyConfigureDrawingTitleBlockAttributePolicy(
            attributeResult.Attributes,
            titleBlockPolicy);
        var titleBlockRef = new ScBlockReference(titleBlockBlockDef,
            insertionPoint,
            NormalizeScale(baseBlockScale), 0, doc.CurrentLayerName, doc.CurrentColorName, doc.CurrentLineTypeName,
            doc.CurrentLineWeight,
            titleBlockAttributeReferences);
        // XData records the command, node, insertion point and plot scale on the reference itself.
        titleBlockRef.SetXData(BuildTitleBlockXData(
            options.CommandName,
            resolvedWorkflowNodeName,
            settings,
            insertionPoint));

        // Nested block definitions from the support drawing are cloned into a new list, and the
        // title-block definition is added last, after the definitions it may reference.
        var allBlockDefinitions = new List<ScBlockDefinition>();
        allBlockDefinitions.AddRange(support.BlockDefinitions
            .Select(definition => definition.Clone()));
        allBlockDefinitions.Add(titleBlockBlockDef);

        // Definitions and the single reference are added under one undo action named by the
        // options.
        doc.AddBlockDefinitionsAndEntities(
            allBlockDefinitions,
            new SingleItemList<ScEntity>(titleBlockRef),
            options.UndoActionName);

        // The scale bar is optional and goes in as a separate undo action after the title block. A
        // missing scale-bar drawing only changes the message and never fails the whole insertion.
        var scaleBarResult = options.InsertScaleBar
            ? await InsertColumnPlan1ScaleBarAsync(
                doc,
                sidecarData,
                insertionPoint,
                resolvedWorkflowNodeName,
                settings,
                options.CommandName)
            : new TitleBlockScaleBarResult(false, ScaleBarSkippedByOptionsMessage);

        // Telemetry is written after both insertions so it can record whether the scale bar went
        // in, along with the unclamped block scale.
        RecordTitleBlockTelemetry(
            sidecarData,
            options,
            resolvedWorkflowNodeName,
            supportSourcePath,
            insertionPoint,
            baseBlockScale,
            titleBlockAttributeReferences.Count,
            cleanupDeleted,
            scaleBarResult.Inserted);

        var scaleBarResultText = scaleBarResult.Inserted
            ? ScaleBarInsertedWithTitleBlockMessage
            : $"{ScaleBarNotInsertedPrefix}{scaleBarResult.Message}";
        // Cleanup and static-title notes are only appended when their counts are positive; the
        // static-title note reports the number of suppressed definition texts, not whether a title
        // was emitted.
        var cleanupText = cleanupDeleted <= 0
            ? string.Empty
            : $"{BuiltInTitleBlockCleanedPrefix}{cleanupDeleted}{BuiltInTitleBlockCleanedSuffix}";
        var staticTitleText = titleBlockPolicy.SuppressedAttributeDefinitionEntityCount <= 0
            ? string.Empty
            : $"{StaticTitleFallbackSuppressedPrefix}{titleBlockPolicy.SuppressedAttributeDefinitionEntityCount}{StaticTitleFallbackSuppressedSuffix}";
        var resultDetail = ReadSidecarValue(sidecarData, ResultDetailKey, string.Empty);

        // Coordinates and scale are formatted with the invariant culture, so the message reads the
        // same in every UI locale.
        var titleResult = new TitleBlockInsertionResult(true,
            $"{options.ResultPrefix}clone '{Path.GetFileName(supportSourcePath)}' tại {FormatPoint(insertionPoint)} • scale={baseBlockScale.ToString(InvariantScaleFormat, CultureInfo.InvariantCulture)} • attributes={titleBlockAttributeReferences.Count}{TitleBlockResultAttributeSuffix}{cleanupText}{scaleBarResultText}{staticTitleText}",
            attributeResult.MissingTags,
            resolvedWorkflowNodeName,
            titleBlockRef,
            scaleBarResult.Inserted,
            cleanupDeleted,
            resultDetail);

        return titleResult;
    }

    /// <summary>
    /// Scans only top-level entities of doc for block references whose name is in the candidate set
    /// (case-insensitive) and returns the count reported by RemoveEntitiesWithUndo.
    /// </summary>
    public int RemoveExistingTitleBlocks(
        CadDrawing doc,
        string workflowNodeName,
        double plotScale)
    {
        var titleBlockNames = BuildWorkflowTitleBlockNames(workflowNodeName, plotScale);

        var existingTitleBlocks = doc.Entities
            .OfType<ScBlockReference>()
            .Where(reference => titleBlockNames.Contains(reference.BlockName))
            .Cast<ScEntity>()
            .ToList();

        return doc.RemoveEntitiesWithUndo(existingTitleBlocks, RemoveTitleBlocksUndoText);
    }

    /// <summary>
    /// Returns the first non-blank value from a fixed chain. The chain is node values, then
    /// container values, then the global settings dictionary, with the first key tried before
    /// TitleBlockNameKey at each level. If that value is filtered out, the later levels of the
    /// chain are not tried; resolution jumps to the SupportResource mapping, then the global
    /// settings workflows, then DefaultTitleBlockName.
    /// </summary>
    public string ResolveTitleBlockName(CadNodSidecarData sidecarData, string? preferredWorkflowNodeName = null)
    {
        // A preferred node that is a command container widens the container search and allows
        // built-in names through.
        var includeCommandContainers = IsCommandContainer(preferredWorkflowNodeName);
        var titleBlockName = ReadWorkflowNodeValue(sidecarData, preferredWorkflowNodeName, AppSettingsCamelCaseKey);
        if (string.IsNullOrWhiteSpace(titleBlockName))
        {
            titleBlockName = ReadWorkflowNodeValue(sidecarData, preferredWorkflowNodeName, TitleBlockNameKey);
        }

        if (string.IsNullOrWhiteSpace(titleBlockName))
        {
            titleBlockName = ReadContainerValue(sidecarData, AppSettingsCamelCaseKey, includeCommandContainers);
        }

        if (string.IsNullOrWhiteSpace(titleBlockName))
        {
            titleBlockName = ReadContainerValue(sidecarData, TitleBlockNameKey, includeCommandContainers);
        }

        if (string.IsNullOrWhiteSpace(titleBlockName))
        {
            titleBlockName = ReadGlobalSettingValue(sidecarData, AppSettingsCamelCaseKey);
        }

        if (string.IsNullOrWhiteSpace(titleBlockName))
        {
            titleBlockName = ReadGlobalSettingValue(sidecarData, TitleBlockNameKey);
        }

        // A value starting with the ignored prefix is treated as unset. Example: " Frame_A.dwg "
        // is trimmed to the stem "Frame_A", which is returned unless it is a built-in name and the
        // node is not a command container.
        if (!string.IsNullOrWhiteSpace(titleBlockName) && !IsIgnoredValue(titleBlockName))
        {
            var fileStem = Path.GetFileNameWithoutExtension(titleBlockName.Trim());
            if (includeCommandContainers || !IsBuiltInTitleBlockName(fileStem))
            {
                return fileStem;
            }
        }

        // ReadSidecarValue searches every container, command ones included, and maps the
        // SupportResource value to a registry DwgName stem.
        var candidate = ReadSidecarValue(sidecarData, SupportResource, string.Empty);
        var workbook = ResolveWorkbookFileNameFromWorkflowCandidate(candidate);
        if (!string.IsNullOrWhiteSpace(workbook))
        {
            return workbook;
        }

        // Falls back to the first workflow in the global settings file whose SupportResource maps
        // to a registry entry.
        var templateWorkbook = ReadWorkflowTemplateWorkbookName();
        if (!string.IsNullOrWhiteSpace(templateWorkbook))
        {
            return templateWorkbook;
        }

        return DefaultTitleBlockName;
    }

    /// <summary>
    /// Picks the scale-bar drawing by plot scale with the "0" format, so 500 becomes prefix + "500"
    /// and 499.6 also rounds to "500". The bar is offset from the title-block insertion point by
    /// the registry delta scaled by PlotScale / ReferenceScale.
    /// </summary>
    private async Task<TitleBlockScaleBarResult> InsertColumnPlan1ScaleBarAsync(
        CadDrawing doc,
        CadNodSidecarData sidecarData,
        ScPoint titleInsertionPoint,
        string workflowNodeName,
        SurveyPlottingSettings settings,
        string commandName)
    {
        var scaleText = settings.PlotScale.ToString("0", CultureInfo.InvariantCulture);
        var supportResult = _supportResolver.ResolveSupportDrawing(SupportDrawingResourcePrefix + scaleText);
        if (!supportResult.Exists)
        {
            return new TitleBlockScaleBarResult(false, $"Không tìm thấy '{SupportDrawingResourcePrefix}{scaleText}.dwg'.");
        }

        // Example with the fallback values: deltaX 204.5491, reference 1000 and PlotScale 500 give
        // factor 0.5, so X moves by 102.27455. A reference scale of zero keeps factor 1 to avoid
        // dividing by zero.
        var (deltaX, deltaY, referenceScale) = ResolveCurrentScaleBarOffset(workflowNodeName);
        var scaleFactor = referenceScale == 0 ? 1.0 : settings.PlotScale / referenceScale;
        var scaleBarPoint = new ScPoint(
            titleInsertionPoint.PreciseX + (deltaX * scaleFactor),
            titleInsertionPoint.PreciseY + (deltaY * scaleFactor),
            0.0);

        var support = await _supportDrawingLoader.LoadAsync(supportResult, default);
        // The block is named from the loaded file's stem plus the suffix; when that stem is the
        // prefix plus the scale, the name is one of those BuildWorkflowTitleBlockNames collects
        // for cleanup.
        var scaleBarBlockDef = new ScBlockDefinition($"{Path.GetFileNameWithoutExtension(support.SourceFilePath)}{SupportDrawingResourceSuffix}",
            new ScPoint(0, 0, 0),
            support.Entities,
            ScaleBarBlockDescription,
            Neutral,
            true,
            null);

        foreach (var layer in support.Layers)
        {
            doc.Layers.Upsert(layer);
        }

        // Inserted at scale 1: only the position follows the plot scale, the bar geometry itself
        // is not resized, and no attribute references are passed.
        var scaleBarRef = new ScBlockReference(scaleBarBlockDef,
            scaleBarPoint,
            1,
            0,
            doc.CurrentLayerName,
            doc.CurrentColorName,
            doc.CurrentLineTypeName,
            doc.CurrentLineWeight);
        scaleBarRef.SetXData(BuildScaleBarXData(commandName, workflowNodeName, settings, scaleBarPoint));

        var allBlockDefinitions = new List<ScBlockDefinition>();
        allBlockDefinitions.AddRange(support.BlockDefinitions.Select(definition => definition.Clone()));
        allBlockDefinitions.Add(scaleBarBlockDef);

        // Recorded as its own undo action, separate from the title block insertion.
        doc.AddBlockDefinitionsAndEntities(
            allBlockDefinitions,
            new SingleItemList<ScEntity>(scaleBarRef),
            ScaleBarUndoActionText);

        return new TitleBlockScaleBarResult(true, string.Empty);
    }

    /// <summary>
    /// Collects every block name that cleanup treats as an earlier title block or scale bar,
    /// compared case-insensitively. It holds fixed aliases, the node's own block name, the scale
    /// bar for the current plot scale, fifteen standard scales and the names of every registry
    /// entry.
    /// </summary>
    private HashSet<string> BuildWorkflowTitleBlockNames(string workflowNodeName, double plotScale)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            PrimarySupportBlock,
            SupportTitleBlockBlockAlias,
            SupportResourceAlias,
            SupportDrawingFileNameAlias,
            CanonicalWorkbookFileNameAlias,
            BuiltInTitleBlockPrefix,
            LegacyTitleBlockName,
            workflowNodeName + SupportDrawingResourceSuffix,
            SupportDrawingResourcePrefix + plotScale.ToString("0", CultureInfo.InvariantCulture) + SupportDrawingResourceSuffix
        };

        // Fixed list of scale-bar scales, so bars inserted at any of these scales are removed even
        // if the current plot scale differs.
        foreach (var scale in new[] { 100, 200, 300, 400, 500, 600, 800, 1000, 2000, 3000, 4000, 5000, 6000, 8000, 10000 })
        {
            names.Add($"{SupportDrawingResourcePrefix}{scale}{SupportDrawingResourceSuffix}");
        }

        // Each call reads the registry file again through ReadWorkflowSupportDrawingPolicies.
        foreach (var policy in ReadWorkflowSupportDrawingPolicies())
        {
            AddKnownTitleBlockNames(names, policy.DwgName);
            AddKnownTitleBlockNames(names, policy.Template);
        }

        return names;
    }

    /// <summary>
    /// Blank names are skipped; otherwise " Frame.dwg " is trimmed, stripped to "Frame" and given
    /// the suffix.
    /// </summary>
    private static void AddKnownTitleBlockNames(HashSet<string> names, string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        names.Add(Path.GetFileNameWithoutExtension(fileName.Trim()) + SupportDrawingResourceSuffix);
    }

    /// <summary>
    /// Reads the global settings file and finds the workflow array by case-insensitive lookup.
    /// Returns the first workflow whose SupportResource maps to a registry entry. A missing file, a
    /// missing or non-array property and any exception all give an empty string.
    /// </summary>
    private string ReadWorkflowTemplateWorkbookName()
    {
        try
        {
            var globalSettingsPath = _appSettings.ResolveWithFallback(GlobalSettingsFileName, false);
            if (!File.Exists(globalSettingsPath))
            {
                return string.Empty;
            }

            using var stream = File.OpenRead(globalSettingsPath);
            using var globalSettings = JsonDocument.Parse(stream);
            if (!TryGetPropertyIgnoreCase(globalSettings.RootElement, AppSettingsCamelCasePattern, out var workflows) ||
                workflows.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }

            foreach (var workflow in workflows.EnumerateArray())
            {
                var candidate = ReadJsonString(workflow, SupportResource);
                // Each candidate re-reads the registry file inside
                // ResolveWorkbookFileNameFromWorkflowCandidate.
                var workbook = ResolveWorkbookFileNameFromWorkflowCandidate(candidate);
                if (!string.IsNullOrWhiteSpace(workbook))
                {
                    return workbook;
                }
            }
        }
        catch
        {
            return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// The candidate must equal a description, DwgName or Template exactly, ignoring only case, so
    /// "Frame" does not match "Frame.dwg". The first match returns the DwgName stem, which is empty
    /// when that entry has no DwgName; callers then treat it as no match.
    /// </summary>
    private string ResolveWorkbookFileNameFromWorkflowCandidate(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return string.Empty;
        }

        foreach (var policy in ReadWorkflowSupportDrawingPolicies())
        {
            if (candidate.Equals(policy.TbDescription, StringComparison.OrdinalIgnoreCase)
                || candidate.Equals(policy.DwgName, StringComparison.OrdinalIgnoreCase)
                || candidate.Equals(policy.Template, StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFileNameWithoutExtension(policy.DwgName);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The first registry entry whose DwgName or Template stem equals the name supplies the
    /// offsets. Each missing field falls back separately, and no match returns all three fallback
    /// values.
    /// </summary>
    private (double DeltaX, double DeltaY, double ReferenceScale) ResolveCurrentScaleBarOffset(string titleBlockName)
    {
        foreach (var policy in ReadWorkflowSupportDrawingPolicies())
        {
            if (titleBlockName.Equals(Path.GetFileNameWithoutExtension(policy.DwgName?.Trim()), StringComparison.OrdinalIgnoreCase)
                || titleBlockName.Equals(Path.GetFileNameWithoutExtension(policy.Template?.Trim()), StringComparison.OrdinalIgnoreCase))
            {
                return (
                    policy.ScaleBarDeltaX ?? 204.5491,
                    policy.ScaleBarDeltaY ?? 58.0022,
                    policy.ReferenceScale ?? 1000d);
            }
        }

        return (204.5491, 58.0022, 1000d);
    }

    /// <summary>
    /// Builds one entry per element of the registry's workflow array, even when its fields are
    /// absent. Missing strings come back empty and missing numbers null. A missing file or a parse
    /// failure yields an empty or partial list instead of an exception.
    /// </summary>
    private IReadOnlyList<TitleBlockCatalogEntry> ReadWorkflowSupportDrawingPolicies()
    {
        var policies = new List<TitleBlockCatalogEntry>();

        try
        {
            var workflowConfigPath = _appSettings.ResolveWithFallback(AppSettingsLocalReferences.RegistryFileName, false);
            if (!File.Exists(workflowConfigPath))
            {
                return policies;
            }

            using var stream = File.OpenRead(workflowConfigPath);
            using var workflowConfigDocument = JsonDocument.Parse(stream);
            if (!TryGetPropertyIgnoreCase(workflowConfigDocument.RootElement, AppSettingsCamelCaseKey, out var workflows) ||
                workflows.ValueKind != JsonValueKind.Array)
            {
                return policies;
            }

            foreach (var workflow in workflows.EnumerateArray())
            {
                policies.Add(new TitleBlockCatalogEntry(
                    ReadJsonString(workflow, DwgNameKey),
                    ReadJsonString(workflow, TitleBlockDescriptionKey),
                    ReadJsonString(workflow, TemplateKey),
                    ReadJsonDouble(workflow, ScaleBarDeltaX),
                    ReadJsonDouble(workflow, ScaleBarDeltaY),
                    ReadJsonDouble(workflow, ReferenceScale)));
            }
        }
        catch
        {
            return policies;
        }

        return policies;
    }

    /// <summary>
    /// Readers of this XData depend on item order: tag, command, node, X, Y, plot scale.
    /// </summary>
    private static GalriNor.App.CAD.Models.CadXData BuildTitleBlockXData(
        string? commandName,
        string? workflowNode,
        SurveyPlottingSettings settings,
        ScPoint insertionPoint)
    {
        return new GalriNor.App.CAD.Models.CadXData
        {
            ApplicationName = NodSeltaNoAppId,
            Items =
            [
                GalriNor.App.CAD.Models.CadXDataItem.FromString(CommandNameKey),
                GalriNor.App.CAD.Models.CadXDataItem.FromString(commandName),
                GalriNor.App.CAD.Models.CadXDataItem.FromString(workflowNode),
                GalriNor.App.CAD.Models.CadXDataItem.FromDouble(insertionPoint.PreciseX),
                GalriNor.App.CAD.Models.CadXDataItem.FromDouble(insertionPoint.PreciseY),
                GalriNor.App.CAD.Models.CadXDataItem.FromDouble(settings.PlotScale)
            ]
        };
    }

    /// <summary>
    /// Same six-item layout as the title-block XData, but with the scale-bar tag first and the
    /// scale-bar point in place of the title insertion point.
    /// </summary>
    private static GalriNor.App.CAD.Models.CadXData BuildScaleBarXData(
        string? commandName,
        string? workflowNode,
        SurveyPlottingSettings settings,
        ScPoint scaleBarPoint)
    {
        return new GalriNor.App.CAD.Models.CadXData
        {
            ApplicationName = NodSeltaNoAppId,
            Items =
            [
                GalriNor.App.CAD.Models.CadXDataItem.FromString(ScaleBarXDataTag),
                GalriNor.App.CAD.Models.CadXDataItem.FromString(commandName),
                GalriNor.App.CAD.Models.CadXDataItem.FromString(workflowNode),
                GalriNor.App.CAD.Models.CadXDataItem.FromDouble(scaleBarPoint.PreciseX),
                GalriNor.App.CAD.Models.CadXDataItem.FromDouble(scaleBarPoint.PreciseY),
                GalriNor.App.CAD.Models.CadXDataItem.FromDouble(settings.PlotScale)
            ]
        };
    }

    /// <summary>
    /// Stores the values under the caller's WorkflowNodeName, while the resolved name goes in as a
    /// value. Numbers use the invariant culture, the boolean is lower-cased to "true" or "false",
    /// and the timestamp is UTC in round-trip format.
    /// </summary>
    private static void RecordTitleBlockTelemetry(
        CadNodSidecarData sidecarData,
        CommandOptions options,
        string workflowNodeName,
        string supportSourcePath,
        ScPoint insertionPoint,
        double scale,
        int attributeCount,
        int cleanupDeleted,
        bool scaleBarInserted)
    {
        SidecarStore.StoreValueSet(
            sidecarData,
            options.WorkflowNodeName,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [PipelineKey] = options.CommandName,
                [SourceReferenceKey] = StandaloneSourceReference,
                [ModeKey] = StandaloneModeValue,
                [OperationKey] = InsertTitleBlockOperationValue,
                [WorkflowNodeKey] = workflowNodeName,
                [WorkbookNameKey] = Path.GetFileName(supportSourcePath),
                [XKey] = insertionPoint.PreciseX.ToString(T1CoordinateFormatSpecifier, CultureInfo.InvariantCulture),
                [YKey] = insertionPoint.PreciseY.ToString(T1CoordinateFormatSpecifier, CultureInfo.InvariantCulture),
                [ScaleLinearKey] = scale.ToString(T1CoordinateFormatSpecifier, CultureInfo.InvariantCulture),
                [AttributeCountKey] = attributeCount.ToString(CultureInfo.InvariantCulture),
                [BuiltInRemovedKey] = cleanupDeleted.ToString(CultureInfo.InvariantCulture),
                [ScaleBarInsertedKey] = scaleBarInserted.ToString(CultureInfo.InvariantCulture).ToLowerInvariant(),
                [BenchmarkKey] = ForeignTitleBlockColumnPlan1LightMessageText,
                [TimestampKey] = DateTimeOffset.UtcNow.ToString(Iso8601RoundTripFormatSpecifier)
            },
            true);
    }

    /// <summary>
    /// With no attribute definitions the entities are copied unchanged. Otherwise each text entity
    /// matching a definition is left out and counted. The first match whose tag is TBINFO adds a
    /// raised static title clone in its place, and later TBINFO matches are only dropped.
    /// </summary>
    private static TitleBlockTemplatePolicyResult ApplyConfigureDrawingTitleBlockPolicy(
        IReadOnlyList<ScEntity> entities,
        IReadOnlyList<ScBlockAttributeDefinition> attributeDefinitions,
        SupportDrawingResolveResult resolvedSupport)
    {
        if (attributeDefinitions.Count == 0)
        {
            return new TitleBlockTemplatePolicyResult(
                new ArrayReadOnlyList<ScEntity>(entities.ToArray()),
                SuppressedAttributeDefinitionEntityCount: 0,
                EmittedStaticSurveyTypeTitle: false);
        }

        var neutralized = new List<ScEntity>();
        var suppressCount = 0;
        var emittedStaticSurveyTypeTitle = false;

        foreach (var e in entities)
        {
            // Uses the first definition that matches; one entity is counted once however many
            // definitions match it.
            var attr = attributeDefinitions.FirstOrDefault(candidate => Matches(e, candidate));
            if (attr is not null)
            {
                if (IsTbinfoAttribute(attr.Tag) &&
                    !emittedStaticSurveyTypeTitle &&
                    TryCreateShefTypeStaticTitleText(e, attr, out var staticTitleText) &&
                    staticTitleText is not null)
                {
                    neutralized.Add(staticTitleText);
                    emittedStaticSurveyTypeTitle = true;
                }

                // Every suppressed entity is counted, including the one replaced by the static
                // title, so three matches with one TBINFO give a count of 3 and one added title.
                suppressCount++;
            }
            else
            {
                // Không phải AttributeDefinition → giữ nguyên.
                neutralized.Add(e);
            }
        }

        return new TitleBlockTemplatePolicyResult(
            neutralized,
            suppressCount,
            emittedStaticSurveyTypeTitle);
    }

    /// <summary>
    /// Runs only when a static title was emitted; TBINFO references get an empty value and hidden
    /// visibility, every other reference passes through, and a new list is returned.
    /// </summary>
    private static IReadOnlyList<ScBlockAttributeReference> ApplyConfigureDrawingTitleBlockAttributePolicy(
        IReadOnlyList<ScBlockAttributeReference> attributes,
        TitleBlockTemplatePolicyResult titleBlockPolicy)
    {
        if (!titleBlockPolicy.EmittedStaticSurveyTypeTitle)
        {
            return attributes;
        }

        return attributes.Select(attribute =>
            {
                if (!IsTbinfoAttribute(attribute.Tag))
                {
                    return attribute;
                }

                return attribute.WithValue(string.Empty).WithVisibility(false);
            })
            .ToList();
    }

    /// <summary>
    /// Tag comparison ignores punctuation, spaces and case: "ab-c 1" normalizes to "ABC1" before
    /// being compared with TbinfoAttributeTag.
    /// </summary>
    private static bool IsTbinfoAttribute(string label)
    {
        return NormalizeAttributeTagToken(label).Equals(TbinfoAttributeTag, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeAttributeTagToken(string label)
    {
        return new string([.. label
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)]);
    }

    /// <summary>
    /// Works on a clone, so the support drawing's entity stays unchanged; returns false when the
    /// clone is not text.
    /// </summary>
    private static bool TryCreateShefTypeStaticTitleText(
        ScEntity attributeDefinitionEntity,
        ScBlockAttributeDefinition attributeDefinition,
        out ScEntity? uppercaseTitleText)
    {
        uppercaseTitleText = null;

        if (attributeDefinitionEntity.Clone() is not ScText text)
        {
            return false;
        }

        var title = string.IsNullOrWhiteSpace(attributeDefinition.DefaultValue)
            ? SupportDrawingSidecarMetadataKeys.Type
            : attributeDefinition.DefaultValue.Trim().ToUpperInvariant();

        // The upper-cased default text is passed to SetText, and an empty default uses the
        // Type key. The clone is moved up 1.5 drawing units.
        text.SetText(title);
        text.SetInsertionPoint(text.InsertionPoint.Translate(0d, 1.5));
        uppercaseTitleText = text;
        return true;
    }

    /// <summary>
    /// Only text entities can match. Position X and Y, height and rotation use a 0.001 tolerance,
    /// the layer is compared ignoring case, and the trimmed text must equal the trimmed default
    /// value exactly. Z is not compared.
    /// </summary>
    private static bool Matches(ScEntity entity, ScBlockAttributeDefinition attributeDefinition)
    {
        if (entity is not ScText text)
        {
            return false;
        }

        return PointMatches(text.InsertionPoint, attributeDefinition.Position)
               && string.Equals(text.LayerName, attributeDefinition.LayerName, StringComparison.OrdinalIgnoreCase)
               && Math.Abs(text.Height - attributeDefinition.Height) <= 0.001f
               && Math.Abs(NormalizeDegrees(text.RotationDegrees - attributeDefinition.RotationDegrees)) <= 0.001f
               && string.Equals((text.TextString ?? string.Empty).Trim(),
                   (attributeDefinition.DefaultValue ?? string.Empty).Trim(),
                   StringComparison.Ordinal);
    }

    private static bool PointMatches(ScPoint left, ScPoint right)
    {
        return Math.Abs(left.PreciseX - right.PreciseX) <= 0.001
               && Math.Abs(left.PreciseY - right.PreciseY) <= 0.001;
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so -90 % 360 is -90 and the 360 added
    /// afterwards gives 270.
    /// </summary>
    private static float NormalizeDegrees(float degrees)
    {
        var normalized = degrees % 360f;
        return normalized < 0 ? normalized + 360f : normalized;
    }

    private static bool IsCommandContainer(string? containerName)
    {
        return !string.IsNullOrWhiteSpace(containerName)
               && CommandContainers.Contains(containerName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Built-in means starting with the built-in prefix or equal to the default built-in name,
    /// ignoring case.
    /// </summary>
    private static bool IsBuiltInTitleBlockName(string? name)
    {
        return !string.IsNullOrWhiteSpace(name)
               && (name.StartsWith(BuiltInTitleBlockPrefix, StringComparison.OrdinalIgnoreCase)
                   || name.Equals(DefaultBuiltInTitleBlockName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks the containers in declared order through CollectSurveyValues and returns the first
    /// non-blank trimmed value, leaving out command containers unless told to include them.
    /// </summary>
    private static string ReadContainerValue(CadNodSidecarData sidecarData, string key, bool includeCommandContainers)
    {
        foreach (var container in SidecarContainers)
        {
            if (includeCommandContainers || !IsCommandContainer(container))
            {
                if (SidecarStore.CollectSurveyValues(sidecarData, container).TryGetValue(key, out var value)
                    && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads the global settings dictionary directly, converting the raw object with the invariant
    /// culture, and treats blank results as missing.
    /// </summary>
    private static string ReadGlobalSettingValue(CadNodSidecarData sidecarData, string key)
    {
        if (sidecarData.Dictionaries.TryGetValue(GlobalSettingsDictionaryKey, out var settings)
            && settings.TryGetValue(key, out var rawValue))
        {
            var value = Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Same container order as ReadContainerValue, but uses CollectStringValues and never skips
    /// command containers. It then tries the global settings dictionary and finally the caller's
    /// fallback.
    /// </summary>
    private static string ReadSidecarValue(CadNodSidecarData sidecarData, string key, string fallback)
    {
        foreach (var container in SidecarContainers)
        {
            if (SidecarStore.CollectStringValues(sidecarData, container).TryGetValue(key, out var value)
                && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        if (sidecarData.Dictionaries.TryGetValue(GlobalSettingsDictionaryKey, out var settings)
            && settings.TryGetValue(key, out var rawValue))
        {
            var value = Convert.ToString(rawValue, CultureInfo.InvariantCulture) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return fallback;
    }

    /// <summary>
    /// Copies the node's data into a case-insensitive dictionary first, so the key matches
    /// regardless of letter case in the stored data.
    /// </summary>
    private static string ReadWorkflowNodeValue(CadNodSidecarData sidecarData, string? nodeName, string key)
    {
        if (string.IsNullOrWhiteSpace(nodeName) || !sidecarData.SeltaNoData.TryGetValue(nodeName, out var source))
        {
            return string.Empty;
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CopyValues(source, values);
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim();
    }

    /// <summary>
    /// Accepts either a string-to-object dictionary or a JSON object; any other shape leaves the
    /// target empty. Non-string JSON values keep their raw text, so 12.50 becomes "12.50".
    /// </summary>
    private static void CopyValues(object? source, Dictionary<string, string> target)
    {
        if (source is Dictionary<string, object> dictionary)
        {
            foreach (var pair in dictionary)
            {
                target[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            return;
        }

        if (source is not JsonElement element || element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in element.EnumerateObject())
        {
            target[property.Name] = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString() ?? string.Empty
                : property.Value.ToString();
        }
    }

    /// <summary>
    /// Linear scan of the object's properties; when several names differ only by case, the first
    /// one in document order wins. Non-object elements always miss.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// A property that holds a number or null reads as an empty string, not as its text.
    /// </summary>
    private static string ReadJsonString(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with the invariant culture and thousands
    /// separators, so "1,000.5" gives 1000.5; null, booleans and unparsable text give null.
    /// </summary>
    private static double? ReadJsonDouble(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            return number;
        }

        if (value.ValueKind != JsonValueKind.String
            || !double.TryParse(value.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// Non-finite or non-positive scales fall back to 1; others are clamped to 0.0001..1e6 before
    /// narrowing to float.
    /// </summary>
    private static float NormalizeScale(double scale)
    {
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0d)
        {
            return 1f;
        }

        return (float)Math.Clamp(scale, 0.0001, 1e+06);
    }

    private static string FormatPoint(ScPoint point)
    {
        return $"({point.PreciseX.ToString(InvariantScaleFormat, CultureInfo.InvariantCulture)}, {point.PreciseY.ToString(InvariantScaleFormat, CultureInfo.InvariantCulture)})";
    }

    /// <summary>
    /// Leading whitespace is ignored before the case-insensitive prefix test.
    /// </summary>
    private static bool IsIgnoredValue(string value)
    {
        return value.TrimStart().StartsWith(IgnoredValuePrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One element of the registry workflow array; string fields read as empty when absent, numeric
    /// fields as null.
    /// </summary>
    private sealed record TitleBlockCatalogEntry(
        string? DwgName,
        string? TbDescription,
        string? Template,
        double? ScaleBarDeltaX,
        double? ScaleBarDeltaY,
        double? ReferenceScale);

    /// <summary>
    /// Filtered block geometry plus the suppression count and whether a static title was added,
    /// which later drives the attribute policy and the result message.
    /// </summary>
    private sealed record TitleBlockTemplatePolicyResult(
        IReadOnlyList<ScEntity> Entities,
        int SuppressedAttributeDefinitionEntityCount,
        bool EmittedStaticSurveyTypeTitle);
}
