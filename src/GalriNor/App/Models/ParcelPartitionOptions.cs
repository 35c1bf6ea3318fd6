/*
 * Immutable record bundling the settings for one parcel partition. It holds the mode and
 * operation, the cut and offset choices, target and adjustment areas with their flags, complex
 * direction and method, and the per-portion area and count. The source entity id is nullable and
 * may be absent.
 */
using System;

namespace GalriNor.App.Models;

public sealed record ParcelPartitionOptions(
    PartitionMode Mode,
    PartitionSimpleOperation SimpleOperation,
    PartitionCutMethod CutMethod,
    PartitionOffsetMode OffsetMode,
    double TargetArea,
    double AdjustmentArea,
    bool AdjustArea,
    bool AdjustmentAddsArea,
    bool EraseTemporaryLine,
    bool AddAreaLabels,
    PartitionComplexDirection ComplexDirection,
    PartitionComplexMethod ComplexMethod,
    double AreaPerPortion,
    int NumberOfPortions,
    bool DistributeRemainder,
    Guid? SourceEntityId);
