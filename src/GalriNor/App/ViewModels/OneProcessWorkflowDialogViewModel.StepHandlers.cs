/*
 * Runs single steps of a one-process workflow dialog by passing step data to optional delegates on
 * ActionHandlers and saving the workflow afterwards. Most steps share one shape: if the delegate
 * is unset, set a status message and stop; otherwise build a step-specific state object, set
 * StatusText to the title plus one string-table text, await the delegate, call SaveWorkflow, then
 * set StatusText to the title plus a second text. The two title OCR steps differ: one runs OCR
 * over source paths and applies the returned extraction, the other saves reviewed values and
 * reports the handler's message. All steps share ActionHandlers, StatusText and the saved
 * workflow.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.LotAdjustment;
using Localization;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class OneProcessWorkflowDialogViewModel : ViewModelBase
{
    /// <summary>
    /// A null delegate means the step has no handler, so only a status message is set and nothing
    /// is saved. SaveWorkflow runs only after the awaited task completes, so if the handler throws,
    /// the save and the final status update are skipped. The methods down to
    /// OpenSurveyReturnsAsync, and OpenTraverseEditorAsync, follow this same pattern with their own
    /// state builder and status strings.
    /// </summary>
    private async Task OpenAdjoiningParcelAsync(string title)
    {
        if (ActionHandlers.ShowAdjoiningParcelAsync == null)
        {
            SetStatus(title, StringTable.FmV());
            return;
        }
        OneProcessWorkflowAdjoiningParcelState state = BuildAdjoiningParcelState();
        StatusText = title + StringTable.Fmv();
        await ActionHandlers.ShowAdjoiningParcelAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FmW();
    }

    private async Task OpenImportFileAsync(string title)
    {
        if (ActionHandlers.ShowImportFileAsync == null)
        {
            SetStatus(title, StringTable.Fmz());
            return;
        }
        OneProcessWorkflowImportFileState state = BuildImportFileState();
        StatusText = title + StringTable.FNA();
        await ActionHandlers.ShowImportFileAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNa();
    }

    private async Task OpenAdjustParcelAsync(string title)
    {
        if (ActionHandlers.ShowAdjustParcelAsync == null)
        {
            SetStatus(title, StringTable.Fmw());
            return;
        }
        OneProcessWorkflowAdjustParcelState state = BuildAdjustParcelState();
        StatusText = title + StringTable.FmX();
        await ActionHandlers.ShowAdjustParcelAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.Fmx();
    }

    private async Task OpenLabelParcelNoAsync(string title)
    {
        if (ActionHandlers.ShowLabelParcelNoAsync == null)
        {
            SetStatus(title, StringTable.FNB());
            return;
        }
        OneProcessWorkflowLabelParcelNoState state = BuildLabelParcelNoState();
        StatusText = title + StringTable.FNb();
        await ActionHandlers.ShowLabelParcelNoAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNC();
    }

    private async Task ApplyLocationProjectionStepAsync(string title)
    {
        if (ActionHandlers.ApplyLocationProjectionAsync == null)
        {
            SetStatus(title, StringTable.FNc());
            return;
        }
        OneProcessWorkflowLocationProjectionState state = BuildLocationProjectionState();
        StatusText = title + StringTable.FND();
        await ActionHandlers.ApplyLocationProjectionAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNd();
    }

    private async Task OpenLotInfoAsync(string title)
    {
        if (ActionHandlers.ShowLotInfoAsync == null)
        {
            SetStatus(title, StringTable.FNE());
            return;
        }
        OneProcessWorkflowLotInfoState state = BuildLotInfoState();
        StatusText = title + StringTable.FNe();
        await ActionHandlers.ShowLotInfoAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNF();
    }

    private async Task OpenPartitionAsync(string title)
    {
        if (ActionHandlers.ShowPartitionAsync == null)
        {
            SetStatus(title, StringTable.FNf());
            return;
        }
        OneProcessWorkflowPartitionState state = BuildPartitionState();
        StatusText = title + StringTable.FNG();
        await ActionHandlers.ShowPartitionAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNg();
    }

    private async Task OpenPreferencesAsync(string title)
    {
        if (ActionHandlers.ShowPreferencesAsync == null)
        {
            SetStatus(title, StringTable.FNH());
            return;
        }
        OneProcessWorkflowPreferencesState state = BuildPreferencesState();
        StatusText = title + StringTable.FNh();
        await ActionHandlers.ShowPreferencesAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNI();
    }

    private async Task OpenSurveyReturnsAsync(string title)
    {
        if (ActionHandlers.ShowSurveyReturnsAsync == null)
        {
            SetStatus(title, StringTable.FNi());
            return;
        }
        OneProcessWorkflowSurveyReturnsState state = BuildSurveyReturnsState();
        StatusText = title + StringTable.FNJ();
        await ActionHandlers.ShowSurveyReturnsAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNj();
    }

    private async Task RunTitleOcrStepAsync(string title)
    {
        if (ActionHandlers.RunTitleOcrAsync == null)
        {
            SetStatus(title, StringTable.FNK());
            return;
        }
        // The OCR handler gets only these file paths, not a state object like the dialog steps.
        IReadOnlyList<string> filePaths = GetOcrSourcePaths();
        OneProcessWorkflowTitleOcrRunResult result = await ActionHandlers.RunTitleOcrAsync(filePaths);
        // This runs before the success check, so the run result is applied even when OCR fails or
        // returns no extraction.
        ApplyOcrRunResult(result);
        // The extraction is applied and saved only when Success is true and Extraction is
        // non-null. Otherwise the handler's message is shown and this method does not save the
        // workflow.
        if (!result.Success || result.Extraction == null)
        {
            SetStatus(title, result.Message);
            return;
        }
        ApplyTitleExtraction(result.Extraction);
        SaveWorkflow();
        SetStatus(title, result.Message);
    }

    private async Task SaveTitleOcrReviewedValuesStepAsync(string title)
    {
        // The workflow is saved before the handler check, so current values are persisted even
        // when no save handler exists and the method returns early.
        SaveWorkflow();
        if (ActionHandlers.SaveTitleOcrReviewedValuesAsync == null)
        {
            SetStatus(title, StringTable.EMg());
            return;
        }
        // The record combines the extraction result rebuilt from the dialog with the current
        // registration status, title type, title number, the two Oct values and the OCR directory.
        TitleOcrRecord state = new TitleOcrRecord(BuildExtractionResult(), RegistrationStatus, TitleType, TitleNumber, DateOct, IssuedOct, GetOcrDirectory());
        OneProcessWorkflowTitleOcrSaveResult result = await ActionHandlers.SaveTitleOcrReviewedValuesAsync(state);
        // The second save runs after the handler completes. The result's message is shown whatever
        // it contains, because this step does not check for success.
        SaveWorkflow();
        SetStatus(title, result.Message);
    }

    private async Task OpenTraverseEditorAsync(string title)
    {
        if (ActionHandlers.ShowTraverseEditorAsync == null)
        {
            SetStatus(title, StringTable.FNk());
            return;
        }
        OneProcessWorkflowTraverseState state = BuildTraverseState();
        StatusText = title + StringTable.FNL();
        await ActionHandlers.ShowTraverseEditorAsync(state);
        SaveWorkflow();
        StatusText = title + StringTable.FNl();
    }

    /// <summary>
    /// Only this step passes an extra argument: the requested tdAction goes to the handler along
    /// with the boundary state.
    /// </summary>
    private async Task RunBoundaryTdActionAsync(string title, OneProcessWorkflowBoundaryTdAction tdAction)
    {
        if (ActionHandlers.ShowTechDescBoundaryAsync == null)
        {
            SetStatus(title, StringTable.FmY());
            return;
        }
        OneProcessWorkflowBoundaryTdState state = BuildBoundaryTdState();
        StatusText = title + StringTable.Fmy();
        await ActionHandlers.ShowTechDescBoundaryAsync(state, tdAction);
        SaveWorkflow();
        StatusText = title + StringTable.FmZ();
    }
}
