/*
 * Holds the template for one attribute of a block: its tag, prompt and default text, plus its
 * placement and text styling. Every property starts with a value, so a new instance is complete
 * without any input. ScalcBlockDefinition keeps a list of these.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Scalc;

public sealed class ScalcBlockAttributeDefinition
{
    public string Tag { get; set; } = string.Empty;

    public string Prompt { get; set; } = string.Empty;

    public string DefaultValue { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty JSON object, so it has no coordinate keys until something writes them.
    /// </summary>
    public JsonObject Position { get; set; } = new();

    public double Height { get; set; } = 2.5d;

    public double Rotation { get; set; }

    public string Layer { get; set; } = ScalcDefaultsInvariants.LayerName.Modelo;

    public string Color { get; set; } = ScalcDefaultsInvariants.LayerColor.ByLayer;

    public string Linetype { get; set; } = ScalcDefaultsInvariants.Linetype.ByLayer;

    /// <summary>
    /// Starts from the same ByLayer constant that Color uses.
    /// </summary>
    public string Lineweight { get; set; } = ScalcDefaultsInvariants.LayerColor.ByLayer;

    public string TextStyle { get; set; } = ScalcDefaultsInvariants.TextStyle.Standard;

    public string FontName { get; set; } = ScalcDefaultsInvariants.FontName.ArialUni;

    public string FontStyle { get; set; } = ScalcDefaultsInvariants.FontStyle.Regular;

    public double WidthFactor { get; set; } = 1d;

    /// <summary>
    /// Null leaves the text width unset, unlike WidthFactor, which starts at 1.
    /// </summary>
    public double? TextWidth { get; set; }

    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// The constant, verifiable and preset flags exist only on the definition, not on
    /// ScalcBlockAttributeReference.
    /// </summary>
    public bool IsConstant { get; set; }

    public bool IsVerifiable { get; set; }

    public bool IsPreset { get; set; }

    public string HorizontalJustification { get; set; } = ScalcDefaultsInvariants.TextJustification.Left;

    public string VerticalJustification { get; set; } = ScalcDefaultsInvariants.TextJustification.Baseline;

    public string AttachmentPoint { get; set; } = ScalcDefaultsInvariants.TextJustification.Left;

    public bool IsUpsideDown { get; set; }

    public bool IsBackwards { get; set; }
}
