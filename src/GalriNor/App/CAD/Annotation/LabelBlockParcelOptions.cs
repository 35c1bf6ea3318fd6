using Geometry;

namespace GalriNor.App.CAD.Annotation;

/// <summary>
/// 置換記号ラベル生成時の入力値を表す不変レコードです。
/// </summary>
public sealed record LabelBlockParcelOptions(
    BlockParcelLabelMode Mode,
    int StartingBlockNumber,
    string ParcelNumber,
    float TextHeightMultiplier,
    string LayerName,
    string TextStyleName,
    string LabelFormat,
    bool LabelSelectedOnly,
    bool UseDoubleSpace,
    string HorizontalAlignment,
    string VerticalAlignment);
