/*
 * Per-paragraph formatting for multiline text, together with the record an editor returns: the
 * text, its paragraph formats and an optional text height.
 */
using GalriNor.App.CAD.Enums;
namespace GalriNor.App.CAD.Models;
public sealed class CadMTextParagraphFormat
{
public int ParagraphIndex { get; set; }
public TextHorizontalJustification Alignment { get; set; }
public float LeftIndent { get; set; }
public float RightIndent { get; set; }
public float FirstLineIndent { get; set; }
public float LineSpacingFactor { get; set; } = 1.5f;

/// <summary>
/// The copy replaces a zero or negative line spacing with the 1.5 default.
/// </summary>
public CadMTextParagraphFormat Clone() => new()
{
ParagraphIndex = ParagraphIndex,
Alignment = Alignment,
LeftIndent = LeftIndent,
RightIndent = RightIndent,
FirstLineIndent = FirstLineIndent,
LineSpacingFactor = LineSpacingFactor <= 0f ? 1.5f : LineSpacingFactor,
};
}

public sealed record MTextEditorResult(string Text,
IReadOnlyList<CadMTextParagraphFormat> ParagraphFormats,
float? TextHeight = null);
