/*
 * Shows survey compliance prompts either as panels hosted inside the main view or as separate
 * windows, choosing per call through ShouldShowKeypad or IsMobileEnvironment. For a panel, each
 * method passes ShowControlDialog or ShowControlDialogWhenVisible a pair of methods that attach
 * and detach the host's close handler on a RequestClose event. For a window, it awaits either
 * ShowDialog or a TaskCompletionSource that is completed from the window's Closed event. The
 * survey info prompt shares _surveyInfoPromptTask and surveyInfoDialog with the rest of the view,
 * so a repeated request joins the open prompt instead of opening a second one, and canvas input
 * stays blocked until that prompt ends.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// In the panel path, close requests come from the view model's RequestClose rather than from
    /// the panel, so the panel and the window share the same model.
    /// </summary>
    private async Task<bool> ShowStandardTitleBlocksDialog(StandardTitleBlocksDialogViewModel dialogModel)
    {
        var events = new StandardTitleBlocksDialogEvents();
        events.Dialog = dialogModel;

        if (ShouldShowKeypad())
        {
            var panel = new StandardTitleBlocksPanel(events.Dialog);
            return await ShowControlDialogWhenVisible<bool>(
                StringTable.StandardTitleBlocksTitle(),
                panel,
                events.AddCloseHandler,
                events.RemoveCloseHandler,
                new Size(470, 455),
                true,
                true,
                false,
                false);
        }
        else
        {
            var d = new StandardTitleBlocksDialog(events.Dialog);
            return await d.ShowDialog<bool>(DialogOwner);
        }
    }

    /// <summary>
    /// In the window path the dialog is shown non-modally and the result arrives through the Closed
    /// handler. RunContinuationsAsynchronously keeps this method's caller from resuming inline
    /// inside that event handler.
    /// </summary>
    private async Task<SubdivisionComplianceDialogResult?> ShowSubdivisionComplianceDialogAsync(SubdivisionComplianceDialogViewModel model)
    {
        var context = new ComplianceDialogContext();
        context.ViewModel = model;
        context.Owner = this;

        if (IsMobileEnvironment())
        {
            // The panel context wraps the dialog context, so the panel is built from the same view
            // model that was passed in.
            var panelContext = new CompliancePanelContext();
            panelContext.Owner = context;
            var panel = new SubdivisionCompliancePanel(panelContext.Owner.ViewModel);
            return await ShowControlDialog<SubdivisionComplianceDialogResult?>(
                StringTable.SubdivisionComplianceTitle(),
                panel,
                panelContext.SubscribeEvents,
                panelContext.UnsubscribeEvents,
                new Size(1000, 777),
                true,
                true,
                false,
                false);
        }
        else
        {
            context.Dialog = new SubdivisionComplianceDialog(context.ViewModel);
            context.ResultSource = new TaskCompletionSource<SubdivisionComplianceDialogResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Closed is subscribed before Show, so a window that closes straight away still
            // completes ResultSource.
            context.Dialog.Closed += context.OnComplianceDialogClosed;
            context.Dialog.Show(DialogOwner);
            context.Dialog.Activate();
            // This await completes only when OnComplianceDialogClosed sets ResultSource, which
            // happens after the window closes.
            return await context.ResultSource.Task;
        }
    }

    /// <summary>
    /// The title comes from the view model. No fixed size is passed, and every flag is false,
    /// unlike the compliance prompts.
    /// </summary>
    private async Task<bool> ShowSeltaNoDataDialog(SeltaNoDataDialogViewModel dialogModel)
    {
        if (ShouldShowKeypad())
        {
            var context = new DataPanelContext();
            context.Panel = new SeltaNoDataPanel(dialogModel);
            return await ShowControlDialog<bool>(
                dialogModel.Title,
                context.Panel,
                context.AddCloseHandler,
                context.RemoveCloseHandler,
                null,
                false,
                false,
                false,
                false);
        }
        else
        {
            var d = new SeltaNoDataDialog(dialogModel);
            return await d.ShowDialog<bool>(DialogOwner);
        }
    }

    private async Task<string?> ShowSurveyDatePickerDialogAsync(string? startingValue, string? title)
    {
        var context = new DatePickerPanelContext();
        // The window path returns here, so the panel context is used only in the keypad path.
        if (!ShouldShowKeypad())
            return await new SurveyDatePickerDialog(startingValue).ShowDialog<string>(DialogOwner);

        context.Panel = new SurveyDatePickerPanel(startingValue);
        return await ShowControlDialogWhenVisible<string>(
            title,
            context.Panel,
            context.SubscribeClose,
            context.UnsubscribeClose,
            null,
            false,
            false,
            false);
    }

    /// <summary>
    /// Opens at most one survey info prompt at a time. Every caller gets the result of the prompt
    /// that is open when it calls.
    /// </summary>
    private async Task<SurveyInfoRecord?> ShowSurveyInfoRecordDialogAsync(SurveyInfoRecord current)
    {
        var context = new SurveyInfoContext();
        context.Owner = this;

        // If a prompt is already open, it is brought forward, and this caller awaits the same
        // completion.
        if (_surveyInfoPromptTask != null)
        {
            ScheduleSurveyInfoDialogActivation();
            return await _surveyInfoPromptTask.Task;
        }

        context.Completion = new TaskCompletionSource<SurveyInfoRecord?>(TaskCreationOptions.RunContinuationsAsynchronously);
        context.Dialog = null;
        context.InfoPanel = null;

        if (ShouldShowKeypad())
        {
            // The panel takes the view's own PickParcelAreaAsync plus picker and editor callbacks
            // that the window variant does not receive.
            context.InfoPanel = new SurveyInfoPanel(
                current,
                PickParcelAreaAsync,
                context.ShowGeodeticEngineerInfoAsync,
                context.ShowApprovingSignatoryAsync,
                context.ShowDarSignatoryAsync,
                context.ShowCustomAttributesAsync,
                context.SelectLocationAsync,
                context.SelectTiePointAsync,
                context.SelectSurveyorAsync,
                context.EditSurveyInfoAsync);
            context.InfoPanel.CanvasInputBlockChanged += SetCanvasInputBlocked;
        }
        else
        {
            context.Dialog = new SurveyInfoDialog(
                current,
                context.PickParcelAreaAsync,
                context.ShowGeodeticEngineerDialogAsync,
                context.ShowApprovingSignatoryWindowAsync,
                context.ShowDarSignatoryWindowAsync,
                context.ShowCustomAttributesWindowAsync);

            // The open window is published on the view. HandleInfoDialogResult clears it only if
            // it still refers to this window.
            surveyInfoDialog = context.Dialog;
            context.Dialog.CanvasInputBlockChanged += SetCanvasInputBlocked;
        }

        // The completion is published before anything is shown or awaited, so a call that arrives
        // while this prompt is open hits the guard above.
        _surveyInfoPromptTask = context.Completion;

        if (context.InfoPanel != null)
        {
            SetCanvasInputBlocked(true);
            var result = await ShowControlDialog<SurveyInfoRecord?>(
                StringTable.SurveyInfoTitle(),
                context.InfoPanel,
                context.AddInfoCloseHandler,
                context.RemoveInfoCloseHandler,
                new Size(678, 423),
                true,
                true,
                false,
                false);
            // Completing through OnInfoClosed releases the canvas and resolves the shared
            // completion. Callers that joined through the guard then receive the same result as
            // this one.
            context.OnInfoClosed(result);
            return result;
        }

        if (context.Dialog == null)
            return null;

        // The window is non-modal. HandleInfoDialogResult completes the shared completion when the
        // window closes.
        context.Dialog.Closed += context.HandleInfoDialogResult;
        context.Dialog.Show(DialogOwner);
        SetCanvasInputBlocked(true);
        return await context.Completion.Task;
    }

    /// <summary>
    /// The tech description boundary callback is set on the view model before showing, so it opens
    /// a panel or a window to match the host chosen here.
    /// </summary>
    private async Task<SurveyReturnsDialogResult?> ShowSurveyReturnsDialogAsync(SurveyReturnsDialogViewModel dialogModel)
    {
        var closure = new ReturnsDialogClosure();
        closure.Owner = this;
        closure.ViewModel = dialogModel;

        if (IsMobileEnvironment())
        {
            var panel = new SurveyReturnsPanel(closure.ViewModel);
            closure.ViewModel.ShowTechDescBoundaryDialogAsync = closure.ShowTechDescPanelAsync;
            return await ShowControlDialog<SurveyReturnsDialogResult?>(
                StringTable.SurveyReturnsTitle(),
                panel,
                closure.SubscribeReturnsClose,
                closure.UnsubscribeReturnsClose,
                null,
                false,
                false,
                false,
                false);
        }
        else
        {
            closure.Dialog = new SurveyReturnsDialog(closure.ViewModel);
            closure.ViewModel.ShowTechDescBoundaryDialogAsync = closure.ShowTechDescDialogAsync;
            return await closure.Dialog.ShowDialog<SurveyReturnsDialogResult?>(DialogOwner);
        }
    }

    /// <summary>
    /// Holds the view model so its close-handler methods can be passed as delegates. Dialog must be
    /// set before either method runs.
    /// </summary>
    private sealed class StandardTitleBlocksDialogEvents
    {
        public StandardTitleBlocksDialogViewModel Dialog = null!;

        internal void AddCloseHandler(Action<bool> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void RemoveCloseHandler(Action<bool> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Holds the panel so its RequestClose can be attached and detached through delegates. Panel
    /// must be set before either method runs.
    /// </summary>
    private sealed class DataPanelContext
    {
        public SeltaNoDataPanel Panel = null!;

        internal void AddCloseHandler(Action<bool> handler)
        {
            Panel.RequestClose += handler;
        }

        internal void RemoveCloseHandler(Action<bool> handler)
        {
            Panel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// State of one survey info prompt: the panel or window that shows it, the completion that
    /// every caller awaits, and the actions the form offers. The panel's actions show their
    /// dialogs the way the view shows them elsewhere; the window's actions show them over the
    /// survey info window they are given.
    /// </summary>
    private sealed class SurveyInfoContext
    {
        public MainView Owner = null!;
        /// <summary>
        /// This is the same instance stored in the owner's _surveyInfoPromptTask while the prompt
        /// is open.
        /// </summary>
        public TaskCompletionSource<SurveyInfoRecord?> Completion = null!;
        /// <summary>
        /// Exactly one of Dialog and InfoPanel is set for a prompt, depending on which host was
        /// chosen.
        /// </summary>
        public SurveyInfoDialog? Dialog;
        public SurveyInfoPanel? InfoPanel;

        /// <summary>
        /// When the owner has no view model, these actions do nothing and return an already
        /// completed task.
        /// </summary>
        internal Task ShowGeodeticEngineerInfoAsync() =>
            Owner.ViewModel?.ShowGeodeticEngineerInfoAsync() ?? Task.CompletedTask;

        internal Task ShowApprovingSignatoryAsync() =>
            Owner.ViewModel?.RunApprovingSignatoryDialogAsync(Owner.ShowApprovingSignatoryDialog) ?? Task.CompletedTask;

        internal Task ShowDarSignatoryAsync() =>
            Owner.ViewModel?.EditDarSignatoryAsync(Owner.ShowDarSignatoryDialog) ?? Task.CompletedTask;

        internal Task ShowCustomAttributesAsync() =>
            Owner.ViewModel?.EditCustomAttributesAsync(Owner.ShowCustomAttributesDialog) ?? Task.CompletedTask;

        /// <summary>
        /// These adapt the owner's nullable-result pickers to the non-nullable delegate types the
        /// panel takes, and pass each result through as-is.
        /// </summary>
        internal async Task<SurveyLocationSelection> SelectLocationAsync(SurveyInfoRecord record) =>
            (await Owner.SelectSurveyLocationAsync(record))!;

        internal async Task<SurveyTiePointSelection> SelectTiePointAsync(SurveyInfoRecord record) =>
            (await Owner.SelectTiePointAsync(record))!;

        internal async Task<string> SelectSurveyorAsync(string surveyor) =>
            (await Owner.SelectSurveyorAsync(surveyor))!;

        internal async Task<SurveyInfoRecord> EditSurveyInfoAsync(SurveyInfoRecord record) =>
            (await Owner.EditSurveyInfoMoreAsync(record))!;

        internal Task<double?> PickParcelAreaAsync() => Owner.PickParcelAreaAsync();

        /// <summary>
        /// The window argument is not used, so engineer info is shown the same way as from the
        /// panel.
        /// </summary>
        internal Task ShowGeodeticEngineerDialogAsync(Window owner) => ShowGeodeticEngineerInfoAsync();

        /// <summary>
        /// These window variants pass the survey info window as the owner, so each sub-dialog opens
        /// over that window rather than over the main view.
        /// </summary>
        internal Task ShowApprovingSignatoryWindowAsync(Window owner) =>
            Owner.ViewModel?.RunApprovingSignatoryDialogAsync(vm => Owner.ShowApprovingSignatoryDialogInWindow(vm, owner)) ?? Task.CompletedTask;

        internal Task ShowDarSignatoryWindowAsync(Window owner) =>
            Owner.ViewModel?.EditDarSignatoryAsync(record => Owner.ShowDarSignatoryDialogInWindow(record, owner)) ?? Task.CompletedTask;

        internal Task ShowCustomAttributesWindowAsync(Window owner) =>
            Owner.ViewModel?.EditCustomAttributesAsync(vm => Owner.ShowCustomAttributesDialogOwned(vm, owner)) ?? Task.CompletedTask;

        /// <summary>
        /// Called only on the panel path, where InfoPanel has been set.
        /// </summary>
        internal void AddInfoCloseHandler(Action<SurveyInfoRecord?> handler)
        {
            InfoPanel!.RequestClose += handler;
        }

        internal void RemoveInfoCloseHandler(Action<SurveyInfoRecord?> handler)
        {
            InfoPanel!.RequestClose -= handler;
        }

        /// <summary>
        /// Ends the prompt: the canvas takes input again, the next request opens a new prompt and
        /// every caller waiting on this one gets the result.
        /// </summary>
        internal void OnInfoClosed(SurveyInfoRecord? result)
        {
            // The panel's handler is removed here. The window's handler is removed in
            // HandleInfoDialogResult.
            if (InfoPanel != null)
            {
                InfoPanel.CanvasInputBlockChanged -= Owner.SetCanvasInputBlocked;
            }

            Owner.SetCanvasInputBlocked(false);
            // The slot is cleared only if it still holds this prompt's completion, so a newer
            // prompt is not dropped.
            if (ReferenceEquals(Owner._surveyInfoPromptTask, Completion))
            {
                Owner._surveyInfoPromptTask = null;
            }

            // TrySetResult ignores a second completion instead of throwing.
            Completion.TrySetResult(result);
        }

        /// <summary>
        /// Closed handler for the window path. It detaches this prompt from the window and the
        /// view, then completes with the window's Result.
        /// </summary>
        internal void HandleInfoDialogResult(object? sender, EventArgs e)
        {
            if (Dialog == null)
            {
                return;
            }

            // Both handlers are detached before completing, so a later close or input-block event
            // from this window no longer reaches the view.
            Dialog.Closed -= HandleInfoDialogResult;
            Dialog.CanvasInputBlockChanged -= Owner.SetCanvasInputBlocked;
            if (ReferenceEquals(Owner.surveyInfoDialog, Dialog))
            {
                Owner.surveyInfoDialog = null;
            }

            OnInfoClosed(Dialog.Result);
        }
    }
}
