using Geometry;
using System;

namespace GalriNor.App.CAD.Annotation;

/// <summary>
/// 置換記号ラベルのダイアログ結果を表す不変レコードです。
/// </summary>
public sealed record LabelBlockParcelDialogResult(
    LabelBlockParcelDialogAction Action,
    LabelBlockParcelOptions? Options);
