/*
 * Describes a layer: its name, color, linetype, lineweight and state flags, keeping unknown JSON
 * properties in ExtensionData.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Scalc;

public sealed class ScalcLayer
{
    public string Name { get; set; } = ScalcDefaultsInvariants.LayerName.Modelo;

    /// <summary>
    /// Typed as object so it can hold the default number 7 or another JSON value. After
    /// System.Text.Json reads it, the property holds a JsonElement, not an int.
    /// </summary>
    public object Color { get; set; } = 7;

    public string Linetype { get; set; } = ScalcDefaultsInvariants.Linetype.ByLayer;

    public string Lineweight { get; set; } = ScalcDefaultsInvariants.LayerColor.DefaultLineweightValue;

    public bool IsFrozen { get; set; }

    public bool IsLocked { get; set; }

    public bool IsVisible { get; set; } = true;

    public bool IsPlotEnabled { get; set; } = true;

    public bool IsCurrent { get; set; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}
