/*
 * Groups the dialog's outside operations as optional async delegates with init accessors, so each
 * one is set only while the object is being built and cannot be replaced afterwards. Every
 * property is nullable, so a caller must test for null before invoking. SaveAsync does this for
 * WriteTitleTdFileAsync and sets a status message instead of acting when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.LotAdjustment;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed class OneProcessWorkflowActionHandlers
{
    public Func<IReadOnlyList<string>, Task<OneProcessWorkflowTitleOcrRunResult>>? RunTitleOcrAsync { get; init; }

    /// <summary>
    /// The task's result is itself nullable, so a caller can get null as an outcome separate from
    /// an empty list and must handle both.
    /// </summary>
    public Func<Task<IReadOnlyList<string>?>>? PickTitleOcrImagesAsync { get; init; }

    public Func<Task<OneProcessWorkflowTitleOcrPasteResult>>? PasteTitleOcrImagesAsync { get; init; }

    public Func<string, Task<OneProcessWorkflowOpenFileResult>>? OpenTitleOcrFileAsync { get; init; }

    public Func<TitleOcrRecord, Task<OneProcessWorkflowTitleOcrSaveResult>>? SaveTitleOcrReviewedValuesAsync { get; init; }

    /// <summary>
    /// Has the same parameter and result types as DrawTitleParcelAsync, so both take the same
    /// course rows; SaveAsync passes GetTechDescRows() here and shows the result's Message.
    /// </summary>
    public Func<IReadOnlyList<BoundaryCourse>, Task<OneProcessWorkflowTitleTechDescActionResult>>? WriteTitleTdFileAsync { get; init; }

    public Func<IReadOnlyList<BoundaryCourse>, Task<OneProcessWorkflowTitleTechDescActionResult>>? DrawTitleParcelAsync { get; init; }

    public Func<string, Task<TitleTechDescAdjoiningLoadResult>>? LoadAdjoiningFromTitleTdAsync { get; init; }

    public Func<Task>? ShowSurveyInfoAsync { get; init; }

    public Func<OneProcessWorkflowImportFileState, Task>? ShowImportFileAsync { get; init; }

    public Func<OneProcessWorkflowPreferencesState, Task>? ShowPreferencesAsync { get; init; }

    public Func<OneProcessWorkflowLocationProjectionState, Task>? ApplyLocationProjectionAsync { get; init; }

    public Func<Task>? ShowTiePointDatabaseAsync { get; init; }

    public Func<Task>? ShowMoreSettingsAsync { get; init; }

    public Func<OneProcessWorkflowPartitionState, Task>? ShowPartitionAsync { get; init; }

    public Func<OneProcessWorkflowLabelParcelNoState, Task>? ShowLabelParcelNoAsync { get; init; }

    public Func<Task>? ShowParcelDatabaseAsync { get; init; }

    public Func<OneProcessWorkflowLotInfoState, Task>? ShowLotInfoAsync { get; init; }

    public Func<Task>? ShowLdcReconstructionAsync { get; init; }

    /// <summary>
    /// Unlike the other Show handlers, it takes a second argument alongside the state, so the
    /// caller picks the boundary action through this one delegate.
    /// </summary>
    public Func<OneProcessWorkflowBoundaryTdState, OneProcessWorkflowBoundaryTdAction, Task>? ShowTechDescBoundaryAsync { get; init; }

    public Func<Task>? ShowLabelAreaAsync { get; init; }

    public Func<OneProcessWorkflowAdjustParcelState, Task>? ShowAdjustParcelAsync { get; init; }

    public Func<OneProcessWorkflowAdjoiningParcelState, Task>? ShowAdjoiningParcelAsync { get; init; }

    public Func<OneProcessWorkflowTraverseState, Task>? ShowTraverseEditorAsync { get; init; }

    public Func<OneProcessWorkflowSurveyReturnsState, Task>? ShowSurveyReturnsAsync { get; init; }
}
