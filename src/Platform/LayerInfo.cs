/*
 * Immutable layer record that stores colour as an ACI number and converts to a CadLayer using the
 * colour name from LayerStandards.
 */
using GalriNor.App.CAD.Models;

namespace Platform;

/// <summary>
/// 圖層狀態資料模型。
/// </summary>
public sealed record LayerInfo(string Name, int AciColor, string Linetype = "Continuous", float LineWeight = -1f)
{
    /// <summary>
    /// Recomputed on each read and also used by ToCadLayer.
    /// </summary>
    public string ColorName => LayerStandards.ColorAciToName(AciColor);

    public CadLayer ToCadLayer()
    {
        return new CadLayer(Name, ColorName, Linetype, LineWeight);
    }

    public void Deconstruct(out string name, out int aciColor, out string linetype, out float lineWeight)
    {
        name = Name;
        aciColor = AciColor;
        linetype = Linetype;
        lineWeight = LineWeight;
    }
}
