/*
 * Represents any drawing entity in one generic shape. Type holds its kind as a string, and
 * Geometry and CustomData hold its shape and extra values as free JSON objects. Attributes holds
 * ScalcBlockAttributeReference values. Id is a fresh GUID string at construction, and unknown JSON
 * properties are kept in ExtensionData.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Scalc;

public sealed class ScalcEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Handle { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Layer { get; set; } = ScalcDefaultsInvariants.LayerName.Modelo;

    public string Color { get; set; } = ScalcDefaultsInvariants.LayerColor.ByLayer;

    public string Linetype { get; set; } = ScalcDefaultsInvariants.Linetype.ByLayer;

    public double LinetypeScale { get; set; } = 1d;

    public string Lineweight { get; set; } = ScalcDefaultsInvariants.LayerColor.ByLayer;

    public JsonObject Geometry { get; set; } = new();

    [JsonPropertyName("xdata")]
    public List<ScalcXData> XData { get; set; } = new();

    public JsonObject CustomData { get; set; } = new();

    public List<ScalcBlockAttributeReference> Attributes { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}
