/*
 * Describes a reusable block: its identity, base point, unit and flags, the entities that draw it
 * and its attribute definitions. Id gets a fresh GUID string and CreatedAt the current UTC time
 * when an instance is built; values read from JSON then replace them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Scalc;

public sealed class ScalcBlockDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Handle { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public JsonObject BasePoint { get; set; } = new();

    public string Description { get; set; } = string.Empty;

    public string Unit { get; set; } = ScalcDefaultsInvariants.ScenePreferences.Unit;

    public bool AllowExplode { get; set; } = true;

    public bool Annotative { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public List<ScalcEntity> Entities { get; set; } = new();

    public List<ScalcBlockAttributeDefinition> AttributeDefinitions { get; set; } = new();

    /// <summary>
    /// Uses the JSON name xdata instead of the name the serializer's policy would give XData.
    /// </summary>
    [JsonPropertyName("xdata")]
    public List<ScalcXData> XData { get; set; } = new();

    /// <summary>
    /// Collects JSON properties that have no matching member, so they are written back out again.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}
