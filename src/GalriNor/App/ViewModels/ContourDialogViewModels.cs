/*
 * Immutable positional records hold the values the dialogs hand back: a surface id with its TIN
 * name and contour settings, or an action with a destination layer.
 */
using System;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Keeps the surface's id and TIN name together with the settings chosen for it.
/// </summary>
public sealed record ContourOptionsDialogResult(Guid SurfaceEntityId, string TinName, ContourOptionsUiState Options);

/// <summary>
/// Record equality compares every member by value, and a with-expression copies the record with
/// only the named settings changed.
/// </summary>
public sealed record ContourOptionsUiState(
    double MinorInterval,
    double MajorInterval,
    string MinorLayer,
    string MajorLayer,
    string MinorLabelLayer,
    string MajorLabelLayer,
    short MinorColorIndex,
    short MajorColorIndex,
    bool SmoothContours,
    int SmoothingLevel,
    bool EraseExisting,
    bool EraseExistingLabels,
    bool LabelMajorContours,
    bool LabelMajorOutside,
    bool LabelMajorInside,
    double MajorLabelInterval,
    bool LabelMajorBothEnds,
    bool LabelMinorContours,
    bool LabelMinorOutside,
    bool LabelMinorInside,
    double MinorLabelInterval,
    bool LabelMinorBothEnds,
    string LabelTextStyle,
    double LabelTextHeight);

public sealed record ConvertLayerDialogResult(ConvertLayerDialogAction Action, string DestinationLayer);
