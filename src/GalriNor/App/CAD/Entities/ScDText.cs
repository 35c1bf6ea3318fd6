/*
 * Single-line text that reuses ScText and supplies its own line list and box size.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Entities;

public sealed class ScDText : ScText
{
    public ScDText(ScPoint point, string text, float height, string layerName, string colorName, string lineTypeName, float lineWeight = CadLineWeight.ByLayer, CadTextStyle? textStyle = null)
        : base(point, text, height, layerName, colorName, lineTypeName, lineWeight, textStyle)
    {
    }

    protected override IReadOnlyList<string> GetTextLines()
    {
        // Always returns one line: TextString after two string-table replacements, the first
        // removing a string and the second substituting another.
        return new global::Collections.SingleItemList<string>(TextString.Replace(global::Localization.StringTable.bMp(), string.Empty).Replace(global::Localization.StringTable.bjk(), global::Localization.StringTable.bDQ()));
    }

    protected override (float width, float height) GetTextBoxSize()
    {
        // The width is measured on the raw TextString, before the replacements in GetTextLines.
        return (this.MeasureTextWidth(TextString), Height);
    }

    public override ScEntity Clone()
    {
        // No text style is passed here, and CopyPropertiesTo then runs on the new instance.
        ScDText clone = new(InsertionPoint, TextString, Height, LayerName, ColorName, LineTypeName, LineWeight);
        this.CopyPropertiesTo(clone);
        return clone;
    }
}
