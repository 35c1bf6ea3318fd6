namespace GalriNor.App.Models;

/// <summary>
/// 地標釋出對話框內的全部使用者選項。
/// </summary>
/// <param name="DrawingCoordinateSystem">圖面座標系。</param>
/// <param name="TargetCoordinateSystem">目標座標系。</param>
/// <param name="Zone">區。</param>
/// <param name="ContentMode">內容方案。</param>
/// <param name="CoordinateFormat">座標格式。</param>
/// <param name="TiePointLatitude">圖紙上連接點的緯度。</param>
/// <param name="TiePointLongitude">圖紙上連接點的經度。</param>
/// <param name="TiePointNorthing">圖紙上連接點的 N 值。</param>
/// <param name="TiePointEasting">圖紙上連接點的 E 值。</param>
/// <param name="ParallelConstant">緯線常數。</param>
/// <param name="MeridianConstant">經線常數。</param>
/// <param name="PlotScale">圖比。</param>
/// <param name="TextFactor">字長。</param>
public sealed record GeoLabelOptions(
    GeoLabelDrawingCoordinateSystem DrawingCoordinateSystem,
    GeoLabelTargetCoordinateSystem TargetCoordinateSystem,
    string Zone,
    GeoLabelContentMode ContentMode,
    GeoLabelCoordinateFormat CoordinateFormat,
    string TiePointLatitude,
    string TiePointLongitude,
    string TiePointNorthing,
    string TiePointEasting,
    string ParallelConstant,
    string MeridianConstant,
    string PlotScale,
    string TextFactor
);
