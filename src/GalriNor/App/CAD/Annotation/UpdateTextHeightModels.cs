/*
 * Two immutable records hold the settings for a text-height update (scope, plot scale, per-kind
 * factors, switches and enabled layers) and the counts it returns.
 */
using System.Collections.Generic;
using Geometry;

namespace GalriNor.App.CAD.Annotation;

public sealed record UpdateTextHeightOptions(
    UpdateTextHeightScope Scope,
    double PlotScale,
    double LotNoFactor,
    double AdjLotFactor,
    double AreaFactor,
    double CornoFactor,
    double CalloutArrowFactor,
    bool IncludeCornoRoadLot,
    bool UpdateText,
    bool UpdateMText,
    bool UpdateTraverseStaCircleRadius,
    IReadOnlySet<string> EnabledLayers);
/// <summary>
/// CalloutLeaderCount defaults to zero when callers omit it.
/// </summary>
public sealed record UpdateTextHeightExecutionResult(
    int TextCount,
    int CircleCount,
    int CalloutLeaderCount = 0);
