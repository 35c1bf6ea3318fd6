/*
 * Holds the stored settings of one attribute definition in a block: its tag, prompt and default
 * value, its text placement and size, its layer and text styling, and its visibility, constant,
 * verifiable and preset flags. It has no behaviour, and most properties start with a default, so a
 * new instance is usable before anything is assigned.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Models;

public sealed class CadBlockAttributeDefinitionDocument
{
    public string Tag { get; set; } = string.Empty;

    public string Prompt { get; set; } = string.Empty;

    public string DefaultValue { get; set; } = string.Empty;

    public ScPoint Position { get; set; }

    public float Height { get; set; } = 2.5f;

    public float RotationDegrees { get; set; }

    /// <summary>
    /// The defaults for layer, colour, line type, style, font and justification come from the
    /// localized string table when the object is created. They are not fixed literals.
    /// </summary>
    public string Layer { get; set; } = global::Localization.StringTable.n();

    public string Color { get; set; } = global::Localization.StringTable.bHx();

    public string LineType { get; set; } = global::Localization.StringTable.bHv();

    public float LineWeight { get; set; } = -1f;

    public string StyleName { get; set; } = global::Localization.StringTable.WS();

    public string FontName { get; set; } = global::Localization.StringTable.aOp();

    public string FontStyle { get; set; } = global::Localization.StringTable.biJ();

    public float WidthFactor { get; set; } = 1f;

    /// <summary>
    /// TextWidth is the only nullable setting here, so it can be stored as absent.
    /// </summary>
    public double? TextWidth { get; set; }

    public bool IsVisible { get; set; } = true;

    public bool IsConstant { get; set; }

    public bool IsVerifiable { get; set; }

    public bool IsPreset { get; set; }

    public string HorizontalJustification { get; set; } = global::Localization.StringTable.bJZ();

    public string VerticalJustification { get; set; } = global::Localization.StringTable.cHi();

    public string AttachmentPoint { get; set; } = global::Localization.StringTable.bJZ();

    public bool IsUpsideDown { get; set; }

    public bool IsBackwards { get; set; }
}
