/*
 * Defines the data carriers for a one-process workflow: a traverse setup snapshot with its rows,
 * result records for title OCR pastes and file opens built through static factories, and a
 * selectable step item for a step list.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Coordinates, precision and numbering are held as raw strings, not parsed here.
/// </summary>
public sealed record OneProcessWorkflowTraverseState(
    string AzimuthFormat,
    string DistancePrecision,
    bool ByTraverse,
    bool SetAlongBoundary,
    bool Encoding,
    bool PickOnScreen,
    bool CompassAdjustment,
    bool TransitAdjustment,
    string LoopNumber,
    string StartingTraverseNumber,
    string StartingNorthing,
    string StartingEasting,
    string BackSightNorthing,
    string BackSightEasting,
    IReadOnlyList<OneProcessWorkflowTraverseRow> Rows);

public sealed record OneProcessWorkflowTraverseRow(
    string Station,
    string Backsight,
    string Foresight,
    string Angle,
    string Distance,
    string Description);

public sealed record OneProcessWorkflowTitleOcrPasteResult(
    bool Success,
    string Message,
    IReadOnlyList<string> ImagePaths)
{
    public static OneProcessWorkflowTitleOcrPasteResult CreateSuccess(IEnumerable<string> imagePaths, string message)
    {
        // Copying into a new list means later changes to the caller's sequence cannot change the
        // result, and the input is enumerated only once.
        var paths = new List<string>();
        paths.AddRange(imagePaths);
        return new OneProcessWorkflowTitleOcrPasteResult(true, message, paths.AsReadOnly());
    }

    public static OneProcessWorkflowTitleOcrPasteResult CreateFailure(string message)
    {
        // A failure carries an empty path list rather than null, so callers can enumerate
        // ImagePaths without a null check.
        return new OneProcessWorkflowTitleOcrPasteResult(false, message, Array.Empty<string>());
    }
}

public sealed record OneProcessWorkflowOpenFileResult(
    bool Success,
    string Message)
{
    public static OneProcessWorkflowOpenFileResult CreateOk(string message)
    {
        return new OneProcessWorkflowOpenFileResult(true, message);
    }

    public static OneProcessWorkflowOpenFileResult CreateFailure(string message)
    {
        return new OneProcessWorkflowOpenFileResult(false, message);
    }
}

public sealed class OneProcessWorkflowStepItem : ViewModelBase
{
    private bool _isSelected;

    public OneProcessWorkflowStepItem(int index, string title, string summary)
    {
        Index = index;
        Title = title;
        Summary = summary;
        // Only the step with index 0 starts selected, so a freshly built list has its first step
        // highlighted.
        _isSelected = index == 0;
    }

    public int Index { get; }

    public string Title { get; }

    public string Summary { get; }

    /// <summary>
    /// Index is zero-based and the label is one-based, so Index 2 with Title "Survey" shows "3.
    /// Survey".
    /// </summary>
    public string DisplayText => $"{Index + 1}. {Title}";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
