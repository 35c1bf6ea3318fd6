/*
 * Opens the project, setout, survey-point, cross-section, sketch-plan, signatory, daylighting and
 * DMS converter dialogs from the main view. Most methods choose between a control hosted inside
 * the view and a separate modal window owned by DialogOwner. On mobile, or when ShouldShowKeypad
 * is true, a small closure object holds the view model or panel. It also exposes add and remove
 * methods for that object's RequestClose event. ShowControlDialog or ShowControlDialogWhenVisible
 * call these methods to learn when the hosted dialog ends and what it returns. The closure's field
 * must be set before those methods run, because each call reads it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using GalriNor.App.Services.Project;
using System;
using System.Threading.Tasks;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// On mobile the dialog is hosted in the view, and its parent folder starts at the Android
        /// public storage root when the storage service reports that mode, otherwise at
        /// projectFolder. Elsewhere the older window dialog is shown.
        /// </summary>
        private async Task<CreateProjectResult> ShowCreateProjectDialogAsync(string projectFolder)
        {
            var closure = new CreateProjectClosure();
            closure.View = this;
            if (IsMobileEnvironment())
            {
                // Falls back to a new WindowsProjectStorageService when there is no view model or
                // its storage service is null.
                var storage = ViewModel?.ProjectStorageService
                    ?? new WindowsProjectStorageService();
                var initialParent = storage.IsAndroidPublicStorage
                    ? StringTable.AndroidPublicStorageRoot()
                    : projectFolder;
                closure.ViewModel = new CreateProjectDialogViewModel(initialParent, storage);
                // The browse and confirm callbacks are passed as delegates so the content control
                // can call back into the closure and the view while it is open.
                closure.Dialog = new CreateProjectDialogContent
                {
                    DataContext = closure.ViewModel,
                    BrowseParentFolderAsync = closure.PickParentFolder,
                    ConfirmAsync = ConfirmOverwriteAsync
                };
                return await ShowControlDialog<CreateProjectResult>(
                    "Create Project",
                    closure.Dialog,
                    closure.Subscribe,
                    closure.Unsubscribe,
                    new Size(560, 300),
                    true,
                    true,
                    false);
            }

            // The window path builds its view model from the folder alone, without a storage
            // service.
            var legacyDialog = new CreateProjectDialog
            {
                DataContext = new CreateProjectDialogViewModel(projectFolder)
            };
            return await legacyDialog.ShowDialog<CreateProjectResult>(DialogOwner);
        }

        /// <summary>
        /// Both branches share the same view model, so the result comes from the same RequestClose
        /// event whether the dialog is hosted or shown as a window.
        /// </summary>
        private async Task<CreateSetoutPointsDialogResult> ShowCreateSetoutPointsDialogAsync(CreateSetoutPointsDialogViewModel viewModel)
        {
            var closure = new CreateSetoutPointsBinding();
            closure.Dialog = viewModel;
            if (IsMobileEnvironment())
            {
                var panel = new CreateSetoutPointsPanel(closure.Dialog);
                return await ShowControlDialog<CreateSetoutPointsDialogResult>(
                    "Create setout points",
                    panel,
                    closure.Subscribe,
                    closure.Unsubscribe,
                    new Size(460, 470),
                    true,
                    true,
                    false,
                    false);
            }

            return await new CreateSetoutPointsDialog(closure.Dialog).ShowDialog<CreateSetoutPointsDialogResult>(DialogOwner);
        }

        /// <summary>
        /// There is no hosted branch here; this dialog always opens as a modal window over
        /// DialogOwner.
        /// </summary>
        private async Task<CreateSurveyPointDialogResult> ShowCreateSurveyPointDialog(
           CreateSurveyPointDialogViewModel settingsViewModel)
        {
            return await new CreateSurveyPointDialog(settingsViewModel).ShowDialog<CreateSurveyPointDialogResult>(DialogOwner);
        }

        /// <summary>
        /// On mobile no dedicated control exists, so a generic property panel is built from the
        /// view model, and null is passed so no fixed size is requested.
        /// </summary>
        private async Task<bool> ShowCrossSectionSettingsDialogAsync(CrossSectionSettingsDialogViewModel settingsViewModel)
        {
            var closure = new CrossSectionClosure();
            closure.Dialog = settingsViewModel;
            if (IsMobileEnvironment())
                return await ShowControlDialog<bool>(
                    "Cross-section settings",
                    BuildPropertyPanel("Cross-section settings", closure.Dialog),
                    closure.Subscribe,
                    closure.Unsubscribe,
                    null,
                    false,
                    false,
                    false,
                    false);

            return await new CrossSectionSettingsDialog(closure.Dialog).ShowDialog<bool>(DialogOwner);
        }

        /// <summary>
        /// Chooses the hosted form by ShouldShowKeypad rather than IsMobileEnvironment, and waits
        /// for the view to be visible before showing it.
        /// </summary>
        private async Task<bool> ShowCustomSketchPlanDialog(CustomSketchPlanDialogViewModel settingsViewModel)
        {
            var closure = new CustomSketchPlanClosure();
            closure.Dialog = settingsViewModel;
            if (ShouldShowKeypad())
            {
                var panel = new CustomSketchPlanPanel(closure.Dialog);
                return await ShowControlDialogWhenVisible<bool>(
                    "Custom sketch-plan format",
                    panel,
                    closure.AddCloseHandler,
                    closure.RemoveCloseHandler,
                    new Size(490, 390),
                    true,
                    true,
                    false,
                    false);
            }

            return await new CustomSketchPlanDialog(closure.Dialog).ShowDialog<bool>(DialogOwner);
        }

        private async Task<DarSignatoryRecord?> ShowDarSignatoryDialog(DarSignatoryRecord? existing)
        {
            // A null owner is passed when the keypad is shown, but in that case the callee takes
            // the hosted branch, so the owner is not used.
            return await ShowDarSignatoryDialogInWindow(existing, ShouldShowKeypad() ? null : DialogOwner);
        }

        /// <summary>
        /// When hosted, the panel itself raises RequestClose with the record or null. Otherwise the
        /// window is shown through ShowModalDialogAsync with the given owner, which may be null.
        /// </summary>
        private async Task<DarSignatoryRecord?> ShowDarSignatoryDialogInWindow(DarSignatoryRecord? existing, Window? owner)
        {
            if (ShouldShowKeypad())
            {
                var closure = new DarSignatoryPanelClosure();
                closure.Panel = new DarSignatoryPanel(existing);
                return await ShowControlDialogWhenVisible<DarSignatoryRecord?>(
                    "Add/Edit Survey Signatory Details",
                    closure.Panel,
                    closure.AddCloseHandler,
                    closure.RemoveCloseHandler,
                    new Size(760, 560),
                    true,
                    true,
                    false,
                    false);
            }

            var dialog = new DarSignatoryDialog(existing);
            return await ShowModalDialogAsync<DarSignatoryRecord?>(dialog, owner);
        }

        private async Task<DaylightingDialogResult> ShowDaylightingDialogAsync(DaylightingDialogViewModel viewModel)
        {
            var closure = new DaylightingBinding();
            closure.Dialog = viewModel;
            // Mirrors the cross-section dialog: a generic property panel on mobile with no fixed
            // size, and a dedicated window elsewhere.
            if (IsMobileEnvironment())
                return await ShowControlDialog<DaylightingDialogResult>(
                    "Daylighting",
                    BuildPropertyPanel("Daylighting", closure.Dialog),
                    closure.Subscribe,
                    closure.Unsubscribe,
                    null,
                    false,
                    false,
                    false,
                    false);

            return await new DaylightingDialog(closure.Dialog).ShowDialog<DaylightingDialogResult>(DialogOwner);
        }

        /// <summary>
        /// Returns no result; the hosted path uses object as its result type, and the converter's
        /// parameterless close request is relayed as a null result.
        /// </summary>
        private async Task ShowDmsDecimalConverterDialog(DmsDecimalConverterDialogViewModel viewModel)
        {
            var closure = new DmsConverterClosure();
            closure.Dialog = viewModel;
            if (ShouldShowKeypad())
            {
                var panel = new DmsDecimalConverterPanel(closure.Dialog);
                // RemoveCloseHandler only unsubscribes when CloseRelay is set, so the relay stays
                // null until AddCloseHandler creates it.
                closure.CloseRelay = null;
                await ShowControlDialogWhenVisible<object>(
                    "DMS <-> Decimal Degree Conversion",
                    panel,
                    closure.AddCloseHandler,
                    closure.RemoveCloseHandler,
                    new Size(420, 260),
                    true,
                    true,
                    false,
                    false);
                return;
            }

            var dialog = new DmsDecimalConverterDialog(closure.Dialog);
            // The window form is awaited without a typed result, matching the method's plain Task
            // return.
            await dialog.ShowDialog(DialogOwner);
        }

        /// <summary>
        /// Dialog must be assigned before Subscribe or Unsubscribe runs; null! only silences the
        /// nullable warning and does not supply a value.
        /// </summary>
        private sealed class CreateSetoutPointsBinding
        {
            public CreateSetoutPointsDialogViewModel Dialog = null!;

            /// <summary>
            /// Removal matches delegates by equality, so Unsubscribe must receive the same handler
            /// that Subscribe added, or the handler stays attached.
            /// </summary>
            internal void Subscribe(Action<CreateSetoutPointsDialogResult> handler) => Dialog.RequestClose += handler;
            internal void Unsubscribe(Action<CreateSetoutPointsDialogResult> handler) => Dialog.RequestClose -= handler;
        }

        /// <summary>
        /// Same add/remove pattern as the setout binding, with a bool result for the cross-section
        /// view model.
        /// </summary>
        private sealed class CrossSectionClosure
        {
            public CrossSectionSettingsDialogViewModel Dialog = null!;

            internal void Subscribe(Action<bool> handler) => Dialog.RequestClose += handler;
            internal void Unsubscribe(Action<bool> handler) => Dialog.RequestClose -= handler;
        }

        /// <summary>
        /// Named AddCloseHandler and RemoveCloseHandler to fit ShowControlDialogWhenVisible; the
        /// pattern is the same as the other closures.
        /// </summary>
        private sealed class CustomSketchPlanClosure
        {
            public CustomSketchPlanDialogViewModel Dialog = null!;

            internal void AddCloseHandler(Action<bool> handler) => Dialog.RequestClose += handler;
            internal void RemoveCloseHandler(Action<bool> handler) => Dialog.RequestClose -= handler;
        }

        /// <summary>
        /// Unlike the others, this closure subscribes to the panel's own event, not a view model's,
        /// because the hosted signatory panel raises RequestClose itself.
        /// </summary>
        private sealed class DarSignatoryPanelClosure
        {
            public DarSignatoryPanel Panel = null!;

            internal void AddCloseHandler(Action<DarSignatoryRecord?> handler) => Panel.RequestClose += handler;
            internal void RemoveCloseHandler(Action<DarSignatoryRecord?> handler) => Panel.RequestClose -= handler;
        }

        /// <summary>
        /// Same pattern again, carrying a DaylightingDialogResult.
        /// </summary>
        private sealed class DaylightingBinding
        {
            public DaylightingDialogViewModel Dialog = null!;

            internal void Subscribe(Action<DaylightingDialogResult> handler) => Dialog.RequestClose += handler;
            internal void Unsubscribe(Action<DaylightingDialogResult> handler) => Dialog.RequestClose -= handler;
        }

        /// <summary>
        /// The converter's close request carries no result, so it is relayed as a null result to
        /// the hosted dialog; the relay is kept so the same delegate is removed again.
        /// </summary>
        private sealed class DmsConverterClosure
        {
            public DmsDecimalConverterDialogViewModel Dialog = null!;
            /// <summary>
            /// Holds the one relay delegate that was added, because handler itself is never
            /// attached to the event.
            /// </summary>
            public Action? CloseRelay;

            internal void AddCloseHandler(Action<object> handler)
            {
                // The relay captures handler; when the converter asks to close, handler receives
                // null, which ends the hosted dialog with an empty object result.
                CloseRelay = () => handler(null!);
                Dialog.RequestClose += CloseRelay;
            }

            internal void RemoveCloseHandler(Action<object> handler)
            {
                // The stored relay, not handler, is detached, since only the relay was subscribed.
                // Clearing the field makes a repeated call do nothing.
                if (CloseRelay != null)
                {
                    Dialog.RequestClose -= CloseRelay;
                    CloseRelay = null;
                }
            }
        }
    }
}
