// ------------------------------------------------------------------
// سياق إنشاء خط قسري
// يحصر اسم الطبقة واللون ونوع الخط والوزن والتسوية قبل إنشاء BREAKLINE.
// ------------------------------------------------------------------

using System;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// خيارات إنشاء خط قسري (Breakline).
/// </summary>
public sealed record BreaklineCreationOptions(
    string LayerName,
    string ColorName,
    bool IsTinable,
    double DefaultElevation,
    string LineTypeName,
    float LineWeight,
    float LineTypeScale)
{
    /// <summary>
    /// تطبيع الخيارات: التحقق من اسم الطبقة، وتعويض الأسماء الفارغة بالقيم الافتراضية،
    /// وحصر الوزن ومقياس نوع الخط ضمن القيم المقبولة.
    /// </summary>
    public BreaklineCreationOptions Normalized()
    {
        // A blank or whitespace layer name falls back to "Breaklines"; any other name is trimmed
        // before it is validated, so surrounding spaces never cause a rejection.
        var layerName = string.IsNullOrWhiteSpace(LayerName) ? "Breaklines" : LayerName.Trim();
        if (!TinSurfaceService.IsValidTinName(layerName))
            throw new InvalidOperationException("Invalid breakline layer name: " + layerName);

        // The record is copied with "with", so the instance this is called on stays unchanged. The
        // line type scale is floored at 0.01, so 0 or a negative value becomes 0.01.
        var copy = this with
        {
            LayerName = layerName,
            ColorName = string.IsNullOrWhiteSpace(ColorName) ? "White" : ColorName.Trim(),
            LineTypeName = string.IsNullOrWhiteSpace(LineTypeName) ? "BYLAYER" : LineTypeName.Trim(),
            LineWeight = CadLineWeight.Normalize(LineWeight),
            LineTypeScale = MathF.Max(LineTypeScale, 0.01f)
        };
        return copy;
    }
}
