/*
 * Holds one attribute value as it sits on an entity: the tag and its text, plus position and text
 * styling. Each property starts from the same default as the matching property on
 * ScalcBlockAttributeDefinition. ScalcEntity keeps a list of these in Attributes. Value takes the
 * place of the definition's Prompt and DefaultValue.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Scalc;

public sealed class ScalcBlockAttributeReference
{
    public string Tag { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public JsonObject Position { get; set; } = new();

    public double Height { get; set; } = 2.5d;

    public double Rotation { get; set; }

    public string Layer { get; set; } = ScalcDefaultsInvariants.LayerName.Modelo;

    public string Color { get; set; } = ScalcDefaultsInvariants.LayerColor.ByLayer;

    public string Linetype { get; set; } = ScalcDefaultsInvariants.Linetype.ByLayer;

    public string Lineweight { get; set; } = ScalcDefaultsInvariants.LayerColor.ByLayer;

    public string TextStyle { get; set; } = ScalcDefaultsInvariants.TextStyle.Standard;

    public string FontName { get; set; } = ScalcDefaultsInvariants.FontName.ArialUni;

    public string FontStyle { get; set; } = ScalcDefaultsInvariants.FontStyle.Regular;

    public double WidthFactor { get; set; } = 1d;

    /// <summary>
    /// Null leaves the width unset, while WidthFactor starts at 1.
    /// </summary>
    public double? TextWidth { get; set; }

    public bool IsVisible { get; set; } = true;

    public string HorizontalJustification { get; set; } = ScalcDefaultsInvariants.TextJustification.Left;

    public string VerticalJustification { get; set; } = ScalcDefaultsInvariants.TextJustification.Baseline;

    public string AttachmentPoint { get; set; } = ScalcDefaultsInvariants.TextJustification.Left;

    public bool IsUpsideDown { get; set; }

    public bool IsBackwards { get; set; }
}
