namespace GalriNor.App.Models;

/// <summary>
/// 面積標示匯出所使用的全部選項。
/// </summary>
public sealed record LabelAreaOptions(
    LabelAreaMode Mode,
    string Prefix,
    string Units,
    int DecimalPlaces,
    double TextHeight,
    double RotationDegrees,
    double OffsetDistance,
    bool AlignWithParcelNo);
