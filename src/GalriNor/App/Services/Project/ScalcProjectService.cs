/*
 * Converts between the in-memory CAD drawing document and the .scalc project model, and logs a
 * summary of a drawing as it is saved. BuildProject turns a CadDrawingDocument into a
 * ScalcProject. When an earlier project is given, it reuses that project's coordinate system,
 * named object dictionary, format, schema version and extension data, and passes lookups of its
 * entities by id and blocks by name to the per-item importers. BuildDrawing goes the other way and
 * fills in defaults for any setting the project lacks. ToCadLayer and ToScalcLayer are the paired
 * layer conversions, and ReportDocumentSummary counts entities, block references, marker-bearing
 * entities and undefined block names for the log.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CadImport;
using CloudSync2;
using Collections;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Sketching;
using GalriNor.App.Models.Scalc;

namespace GalriNor.App.Services.Project;

public sealed partial class ScalcProjectService
{
    /// <summary>
    /// Written as the project Format only when no existing project supplies one.
    /// </summary>
    public const string ProjectFormat = "SeltaNo Project";
    public const string FileExtension = ".scalc";

    public void ApplyDocument(CadDrawing drawing, CadDrawingDocument document)
    {
        // Passes straight to documentWriter and adds no logic of its own.
        documentWriter.ApplyDocument(drawing, document);
    }

    /// <summary>
    /// The prefix labels the log entry, and the path is only printed, never opened.
    /// </summary>
    private static void ReportDocumentSummary(string prefix, string path, CadDrawingDocument drawing)
    {
        // Counts entities that IsExportableEntity matches (marker or "REACTOR" hits); the log
        // reports this count as ReactorData entries.
        var markedEntityCount = CountUnmarkedEntities(drawing);
        // Holds block names that entities reference but BlockDefinitions does not define; the log
        // prints both their count and the names.
        var blockNames = GetEntityLayerNames(drawing);

        AppLogger.WriteLog(
            "[SAVE_FILE] " + prefix + Environment.NewLine +
            "Path: " + path + Environment.NewLine +
            "Entities: " + drawing.Entities.Count + Environment.NewLine +
            "Blocks: " + drawing.BlockDefinitions.Count + Environment.NewLine +
            "Block references: " + CountBlockInstances(drawing) + Environment.NewLine +
            "ReactorData entries: " + markedEntityCount + Environment.NewLine +
            "Undefined block names: " + blockNames.Count + Environment.NewLine +
            "Block names: " + (blockNames.Count == 0 ? "(none)" : string.Join(", ", blockNames)));
    }

    private static int CountUnmarkedEntities(CadDrawingDocument drawing)
    {
        return EnumerateEntities(drawing).Count(IsExportableEntity);
    }

    private static int CountBlockInstances(CadDrawingDocument drawing)
    {
        // Any non-blank BlockName counts as a reference, whether or not a definition with that
        // name exists.
        return EnumerateEntities(drawing).Count(entity => !string.IsNullOrWhiteSpace(entity.Geometry.BlockName));
    }

    private static IReadOnlyList<string> GetEntityLayerNames(CadDrawingDocument drawing)
    {
        // Defined names are compared ignoring case and skip blank names, so a definition "Door"
        // satisfies a reference to "DOOR".
        var knownBlockNames = new HashSet<string>(
            drawing.BlockDefinitions.Select(block => block.Name).Where(name => !string.IsNullOrWhiteSpace(name)),
            StringComparer.OrdinalIgnoreCase);

        var names = new List<string>();
        // The result is distinct and sorted ignoring case, and Distinct keeps the first spelling
        // it meets. For example, references "tree", "Tree" and "Door", with "Door" defined, give
        // just ["tree"].
        names.AddRange(
            EnumerateEntities(drawing)
                .Where(entity => !string.IsNullOrWhiteSpace(entity.Geometry.BlockName))
                .Select(entity => entity.Geometry.BlockName ?? string.Empty)
                .Where(name =>
                    !string.IsNullOrWhiteSpace(name) &&
                    !knownBlockNames.Contains(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

        // Wrapped so callers receive a read-only view of the list.
        return new ListReadOnlyWrapper<string>(names);
    }

    /// <summary>
    /// The checks run in order and the first match returns true: marker in the layer name, marker
    /// in the block name, "REACTOR" in the block name, then the marker in any XData string.
    /// </summary>
    private static bool IsExportableEntity(CadEntityDocument entity)
    {
        // The Contains test is case-insensitive, so a layer such as "site_<marker>_2" also
        // matches, not only an exact name.
        if (entity.Layer.Equals(WorkspaceCoordinateCompatibility.LayerMarker, StringComparison.OrdinalIgnoreCase) ||
            entity.Layer.Contains(WorkspaceCoordinateCompatibility.LayerMarker, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (entity.Geometry.BlockName?.Contains(WorkspaceCoordinateCompatibility.LayerMarker, StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        if (entity.Geometry.BlockName?.Contains("REACTOR", StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        // XData items with a null StringValue fail the "== true" test and are skipped.
        return entity.XData.Items.Any(item =>
            item.StringValue?.Contains(WorkspaceCoordinateCompatibility.LayerMarker, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// existingProject is null on a first save, and every "?? default" below then supplies the
    /// value.
    /// </summary>
    private static ScalcProject BuildProject(CadDrawingDocument drawing, ScalcProject? existingProject)
    {
        // Entities with blank ids are left out, and for duplicate ids only the first is kept. With
        // no existing project, both lookups are empty dictionaries.
        var existingEntitiesById = existingProject?.Entities
            .Where(entity => !string.IsNullOrWhiteSpace(entity.Id))
            .GroupBy(entity => entity.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, ScalcEntity>();
        var existingBlocksByName = existingProject?.Blocks
            .Where(block => !string.IsNullOrWhiteSpace(block.Name))
            .GroupBy(block => block.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, ScalcBlockDefinition>();
        // Without an existing coordinate system, a default of meters with rotation "0" is used,
        // and the drawing's project metadata is then applied onto it.
        var coordinateSystem = CloneObject(existingProject?.CoordinateSystem) ?? new JsonObject
        {
            ["units"] = "meters",
            ["rotation"] = "0"
        };

        ApplyMetadataToDocument(coordinateSystem, drawing.ProjectMetadata);

        // The drawing's NodEquivalentData is applied before BuildSeltaNoData runs, because that
        // builder receives this same dictionary.
        var namedObjectDictionary = CloneObject(existingProject?.NamedObjectDictionary) ?? CreateNamedObjectDictionary();
        ApplySidecarData(namedObjectDictionary, drawing.NodEquivalentData);

        // Units stores InsertionScale as a string, while CadDrawingUnits keeps a clone of the full
        // object. Entities for which ImportEntity returns null are dropped by OfType.
        var project = new ScalcProject
        {
            Format = existingProject?.Format ?? ProjectFormat,
            SchemaVersion = existingProject?.SchemaVersion ?? 1,
            Metadata = BuildDocumentMetadata(drawing, existingProject),
            Units = drawing.DrawingUnits.InsertionScale.ToString(),
            CadDrawingUnits = drawing.DrawingUnits.Clone(),
            CoordinateSystem = coordinateSystem,
            Layers = drawing.Layers.Select(ToScalcLayer).ToList(),
            Linetypes = BuildLinetypes(drawing, existingProject),
            TextStyles = drawing.TextStyles.Select(TextStyleToJson).ToList(),
            Blocks = drawing.BlockDefinitions.Select((block, index) => ImportBlockDefinition(block, index, existingBlocksByName)).ToList(),
            Entities = drawing.Entities.Select((entity, index) => ImportEntity(entity, index, existingEntitiesById)).OfType<ScalcEntity>().ToList(),
            NamedObjectDictionary = namedObjectDictionary,
            SeltaNoData = BuildSeltaNoData(drawing, existingProject, namedObjectDictionary),
            ViewState = new JsonObject
            {
                ["zoomScale"] = drawing.Viewport.ZoomScale,
                ["panX"] = drawing.Viewport.PanX,
                ["panY"] = drawing.Viewport.PanY
            },
            AppSettings = new JsonObject
            {
                ["currentLayer"] = drawing.CurrentLayer,
                ["currentColor"] = drawing.CurrentColor,
                ["currentLinetype"] = drawing.CurrentLineType,
                ["currentLineweight"] = CadLineWeight.ToDisplayString(drawing.CurrentLineWeight),
                ["defaultLineweight"] = CadLineWeight.ToDisplayString(drawing.DefaultLineWeight),
                ["lineweightDisplayEnabled"] = drawing.LineWeightDisplayEnabled,
                ["drawingUnits"] = JsonSerializer.SerializeToNode(drawing.DrawingUnits, SerializerOptions),
                ["currentTextStyle"] = drawing.CurrentTextStyle,
                ["pointDisplaySettings"] = JsonSerializer.SerializeToNode(drawing.PointDisplaySettings, SerializerOptions),
                ["pointLabelSettings"] = JsonSerializer.SerializeToNode(drawing.PointLabelSettings, SerializerOptions),
                ["gridSettings"] = JsonSerializer.SerializeToNode(drawing.GridSettings, SerializerOptions),
                ["osnapSettings"] = JsonSerializer.SerializeToNode(drawing.SnapSettings, SerializerOptions)
            },
            ExtensionData = existingProject?.ExtensionData
        };
        // Computed only after construction, because CollectRegisteredApplications reads the
        // finished project.
        project.RegisteredApplications = CollectRegisteredApplications(project, existingProject);
        return project;
    }

    /// <summary>
    /// fallbackName is used only when the metadata has neither "projectName" nor "drawingName".
    /// </summary>
    private static CadDrawingDocument BuildDrawing(ScalcProject project, string fallbackName)
    {
        // Missing settings fall back to defaults: a single layer when the project has none,
        // current lineweight -1, default lineweight 0, zoom 1, pan (40, 40), and freshly
        // constructed settings objects.
        var drawing = new CadDrawingDocument
        {
            FileFormatVersion = 1,
            DrawingName = GetChildString(project.Metadata, "projectName") ?? GetChildString(project.Metadata, "drawingName") ?? fallbackName,
            Layers = project.Layers.Count > 0
                ? project.Layers.Select(ToCadLayer).ToList()
                : [new CadLayer(CadLayerNames.Signatures, Models.CadColorNames.White, ScLineType.Continuous, 0f)
                {
                    // The fallback layer is marked current so that it agrees with the CurrentLayer
                    // fallback below.
                    IsCurrent = true
                }],
            TextStyles = project.TextStyles.Select(JsonToTextStyle).ToList(),
            CurrentLayer = GetChildString(project.AppSettings, "currentLayer") ?? CadLayerNames.Signatures,
            CurrentColor = GetChildString(project.AppSettings, "currentColor") ?? Models.CadColorNames.White,
            CurrentLineType = GetChildString(project.AppSettings, "currentLinetype") ?? ScLineType.Continuous,
            CurrentLineWeight = ParseLineWeight(GetChildString(project.AppSettings, "currentLineweight"), -1),
            DefaultLineWeight = ParseLineWeight(GetChildString(project.AppSettings, "defaultLineweight"), 0),
            LineWeightDisplayEnabled = ReadBoolProperty(project.AppSettings, "lineweightDisplayEnabled") ?? false,
            DrawingUnits = LoadDrawingUnits(project),
            Viewport = new CadViewportDocument
            {
                ZoomScale = GetChildFloat(project.ViewState, "zoomScale") ?? 1f,
                PanX = GetChildFloat(project.ViewState, "panX") ?? 40f,
                PanY = GetChildFloat(project.ViewState, "panY") ?? 40f
            },
            GridSettings = DeserializeProperty<GridSettings>(project.AppSettings, "gridSettings") ?? new GridSettings(),
            SnapSettings = DeserializeProperty<OsnapSettings>(project.AppSettings, "osnapSettings") ?? new OsnapSettings(),
            PointDisplaySettings = DeserializeProperty<CadPointDisplaySettings>(project.AppSettings, "pointDisplaySettings") ?? new CadPointDisplaySettings(),
            PointLabelSettings = DeserializeProperty<PointLabelSettings>(project.AppSettings, "pointLabelSettings") ?? new PointLabelSettings(),
            Sketchpad = project.SeltaNoData?.Sketchpad ?? new SketchpadDocument(),
            RegisteredApplications = NormalizeApplicationNames(project.RegisteredApplications),
            NodEquivalentData = BuildSidecarData(project.NamedObjectDictionary, project.SeltaNoData)
        };
        // Schema version, unit string and a cloned CadDrawingUnits are stored in ProjectMetadata
        // after the initializer, so the drawing carries the project's values.
        drawing.ProjectMetadata[ScalcMetadataNames.SchemaVersion] = project.SchemaVersion;
        drawing.ProjectMetadata[ScalcMetadataNames.Units] = project.Units;
        drawing.ProjectMetadata[ScalcMetadataNames.DrawingUnits] = project.CadDrawingUnits.Clone();
        // Coordinate-system values are read into the same metadata dictionary after the fixed keys
        // above have been set.
        ExtractMetadata(drawing.ProjectMetadata, project.CoordinateSystem);
        // Falls back to the localized standard style name when no current text style was saved.
        drawing.CurrentTextStyle = GetChildString(project.AppSettings, "currentTextStyle") ?? global::Localization.StringTable.StandardStyleName();
        drawing.BlockDefinitions = project.Blocks.Select(ExportBlockDefinition).ToList();
        // Entities for which ExportEntity returns null are dropped, so the entity count can be
        // smaller than in the project.
        drawing.Entities = project.Entities.Select(ExportEntity).OfType<CadEntityDocument>().ToList();
        return drawing;
    }

    /// <summary>
    /// A blank name falls back to the signatures layer and a blank linetype to Continuous; an
    /// unparsable lineweight becomes 0.
    /// </summary>
    private static CadLayer ToCadLayer(ScalcLayer layer)
    {
        return new CadLayer(
            string.IsNullOrWhiteSpace(layer.Name) ? CadLayerNames.Signatures : layer.Name,
            FormatColorValue(layer.Color),
            string.IsNullOrWhiteSpace(layer.Linetype) ? ScLineType.Continuous : layer.Linetype,
            (float)ParseLineWeight(layer.Lineweight, 0))
        {
            IsFrozen = layer.IsFrozen,
            IsLocked = layer.IsLocked,
            IsOn = layer.IsVisible,
            IsPlotEnabled = layer.IsPlotEnabled,
            IsCurrent = layer.IsCurrent
        };
    }

    /// <summary>
    /// The display string of the lineweight is stored with every "mm" removed, and ToCadLayer reads
    /// it back through ParseLineWeight. IsOn is stored as IsVisible.
    /// </summary>
    private static ScalcLayer ToScalcLayer(CadLayer layer)
    {
        return new ScalcLayer
        {
            Name = layer.Name,
            Color = ParseColorIndex(layer.ColorName),
            Linetype = layer.LineTypeName,
            Lineweight = CadLineWeight.ToDisplayString(layer.LineWeight).Replace("mm", string.Empty, StringComparison.Ordinal),
            IsFrozen = layer.IsFrozen,
            IsLocked = layer.IsLocked,
            IsVisible = layer.IsOn,
            IsPlotEnabled = layer.IsPlotEnabled,
            IsCurrent = layer.IsCurrent
        };
    }
}
