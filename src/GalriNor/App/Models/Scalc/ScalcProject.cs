/*
 * Describes the JSON shape of a saved drawing project. A single ScalcProject root carries the
 * format and schema fields, units, layers, blocks, entities and loosely typed JsonObject sections,
 * and ScalcSeltaNoData groups the survey and sketchpad data. Every collection and object starts
 * empty or with a default value, so the only nulls in a new project are Sketchpad and the
 * extension data. The [JsonExtensionData] dictionaries collect unknown properties on load, so that
 * System.Text.Json writes them back on save.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Localization;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Sketching;

namespace GalriNor.App.Models.Scalc;

public sealed class ScalcProject
{
    public const int DefaultSchemaVersion = 1;

    public string Format { get; set; } = StringTable.aqg();
    /// <summary>
    /// Defaults to 1, which matches DefaultSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public JsonObject Metadata { get; set; } = new();
    public string Units { get; set; } = StringTable.DxO();
    public CadDrawingUnitsSettings CadDrawingUnits { get; set; } = new();
    public JsonObject CoordinateSystem { get; set; } = new();
    public List<string> RegisteredApplications { get; set; } = [StringTable.bLc()];
    public List<ScalcLayer> Layers { get; set; } = [];
    public List<JsonObject> Linetypes { get; set; } = [];
    public List<JsonObject> TextStyles { get; set; } = [];
    public List<ScalcBlockDefinition> Blocks { get; set; } = [];
    public List<ScalcEntity> Entities { get; set; } = [];
    /// <summary>
    /// A new project's dictionary already holds one entry, keyed by StringTable.ZU() and filled
    /// from ScalcNamedObjectDictionary.CreateDefaultNamedObjects().
    /// </summary>
    public JsonObject NamedObjectDictionary { get; set; } = new()
    {
        [StringTable.ZU()] = ScalcNamedObjectDictionary.CreateDefaultNamedObjects()
    };
    public ScalcSeltaNoData SeltaNoData { get; set; } = new();
    public JsonObject ViewState { get; set; } = new();
    public JsonObject AppSettings { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}

public sealed class ScalcSeltaNoData
{
    public JsonObject SurveyInfo { get; set; } = new();
    public JsonObject Preferences { get; set; } = new();
    public JsonObject WorkflowState { get; set; } = new();
    public JsonArray LotData { get; set; } = new();
    public JsonArray Parcels { get; set; } = new();
    public JsonObject CustomTables { get; set; } = new();
    public SketchpadDocument? Sketchpad { get; set; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}

public sealed class ScalcXData
{
    /// <summary>
    /// Defaults to the same StringTable.bLc() name that a new project lists in
    /// RegisteredApplications.
    /// </summary>
    public string AppName { get; set; } = StringTable.bLc();
    public List<ScalcTypedValue> Values { get; set; } = [];
}

public sealed class ScalcTypedValue
{
    public int TypeCode { get; set; }
    public object? Value { get; set; }
}
