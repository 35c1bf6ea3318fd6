/*
 * Point display settings whose Clone also repairs a blank style name and a too-small size.
 */
using Localization;
namespace GalriNor.App.CAD.Models;
public sealed class CadPointDisplaySettings
{
public string StyleName { get; set; } = StringTable.bMo();
public float Size { get; set; } = 5f;
public bool IsScreenRelative { get; set; } = true;

public CadPointDisplaySettings Clone() => new()
{
    StyleName = string.IsNullOrWhiteSpace(StyleName) ? StringTable.bMo() : StyleName,
    Size = MathF.Max(Size, 0.001f),
    IsScreenRelative = IsScreenRelative,
};
}
