using CadImport;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Services;

/// <summary>
/// Options for enlarging the drawing content inside a closed boundary to a target insertion point.
/// </summary>
/// <param name="Boundary">closed boundary entity.</param>
/// <param name="Method">scale method selection.</param>
/// <param name="RescaleFactor">rescale factor value.</param>
/// <param name="TargetPoint">target insertion point in world coordinates.</param>
/// <param name="ScaleLabelText">label text used for the scale labeling option.</param>
public sealed record EnlargeDwgOptions(
    ScEntity Boundary,
    TextFindDirection Method,
    double RescaleFactor,
    ScPoint TargetPoint,
    string ScaleLabelText);
