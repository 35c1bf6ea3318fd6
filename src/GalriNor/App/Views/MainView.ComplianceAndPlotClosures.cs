/*
 * Small state-holding classes nested in the main view let its dialog and panel helpers wire up
 * view models, panels and windows without capturing locals in lambdas. Most expose a
 * Subscribe/Unsubscribe pair for a RequestClose event. The caller passes these pairs as delegates,
 * so a handler added must later be removed with the same handler. Some end a dialog by completing
 * a TaskCompletionSource when the window closes. Others relay plot, osnap, boundary and file-open
 * actions back to the view or its view model and redraw the CAD canvas. Every field marked
 * default! starts null and must be assigned before any method that reads it runs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Plotting;
using GalriNor.App.Services.Shell;
using GalriNor.App.ViewModels;
using StringTable = global::Localization.StringTable;
using AppLogger = global::CloudSync2.AppLogger;
using CadDrawing = global::CadImport.CadDrawing;
using DialogCloseCode = global::Workflows.DialogCloseCode;
using CadToolKind = global::Collections.CadToolKind;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private sealed partial class AlignParcelClosure
    {
        /// <summary>
        /// All three fields must be set before OnDialogClosed can run, since it reads both the
        /// window and the completion source.
        /// </summary>
        public AlignParcelToMonumentsDialogViewModel Dialog = default!;
        public AlignParcelToMonumentsDialog DialogWindow = default!;
        public TaskCompletionSource<bool> CompletionSource = default!;

        internal void SubscribeClose(Action<bool> handler) => Dialog.RequestClose += handler;
        internal void UnsubscribeClose(Action<bool> handler) => Dialog.RequestClose -= handler;
        /// <summary>
        /// TrySetResult means a second Closed event, or a result set elsewhere first, does not
        /// throw; the first result set is the one awaited. The window's DialogResult is read at
        /// close time.
        /// </summary>
        internal void OnDialogClosed(object? sender, EventArgs e) => CompletionSource.TrySetResult(DialogWindow.DialogResult);
    }
    /// <summary>
    /// Two ways to show the technical description sub-dialog from the survey returns dialog: as an
    /// embedded control through Owner, or as its own modal window owned by Dialog.
    /// </summary>
    private sealed class ReturnsDialogClosure
    {
        public MainView Owner = default!;
        public SurveyReturnsDialogViewModel ViewModel = default!;
        public SurveyReturnsDialog Dialog = default!;

        public ReturnsDialogClosure()
        {
        }

        internal async Task<GalriNor.App.Models.Survey.TechDescBoundaryDialogResult> ShowTechDescPanelAsync(
            TechDescBoundaryDialogViewModel subdlg)
        {
            // A fresh closure per call ties the subscribe/unsubscribe pair to this sub-dialog's
            // view model, so the handler later removed belongs to the same view model it was added
            // to.
            var closure = new TechDescPanelClosure();
            closure.ViewModel = subdlg;
            var panel = new TechDescBoundaryPanel(closure.ViewModel);
            // The panel is shown at a size of 501 by 572; the three boolean flags are passed
            // through as ShowControlDialogWhenVisible defines them.
            var r = await Owner.ShowControlDialogWhenVisible<GalriNor.App.Models.Survey.TechDescBoundaryDialogResult>(
                StringTable.TechDescBoundaryTitle(), panel, closure.SubscribeClose, closure.UnsubscribeClose,
                new Size(501, 572), true, true, false);
            return r;
        }

        internal void SubscribeReturnsClose(Action<SurveyReturnsDialogResult> handler) => ViewModel.RequestClose += handler;
        internal void UnsubscribeReturnsClose(Action<SurveyReturnsDialogResult> handler) => ViewModel.RequestClose -= handler;

        internal async Task<GalriNor.App.Models.Survey.TechDescBoundaryDialogResult> ShowTechDescDialogAsync(
            TechDescBoundaryDialogViewModel subdlg)
        {
            var subView = new TechDescBoundaryDialog(subdlg);
            // Dialog must already be assigned, because it becomes the owner window of the modal
            // sub-dialog.
            return await subView.ShowDialog<GalriNor.App.Models.Survey.TechDescBoundaryDialogResult>(Dialog);
        }
    }
    /// <summary>
    /// Holds the sub-dialog's view model so its RequestClose event can be reached through plain
    /// method delegates.
    /// </summary>
    private sealed class TechDescPanelClosure
    {
        public TechDescBoundaryDialogViewModel ViewModel = default!;

        internal void SubscribeClose(Action<TechDescBoundaryDialogResult> handler) => ViewModel.RequestClose += handler;
        internal void UnsubscribeClose(Action<TechDescBoundaryDialogResult> handler) => ViewModel.RequestClose -= handler;
    }
    /// <summary>
    /// Shared state for one compliance dialog, referenced by CompliancePanelContext through its
    /// Owner field.
    /// </summary>
    private sealed class ComplianceDialogContext
    {
        public SubdivisionComplianceDialogViewModel ViewModel = default!;
        public MainView Owner = default!;
        public TaskCompletionSource<SubdivisionComplianceDialogResult> ResultSource = default!;
        public SubdivisionComplianceDialog Dialog = default!;
        /// <summary>
        /// Cached by CompliancePanelContext with ??=, so each subscription on this context reuses
        /// one forwarding delegate.
        /// </summary>
        public Action<string, string>? MessageHandler;

        /// <summary>
        /// The task returned by ShowMessageAsync is discarded, so the view model is not held up while
        /// the message is shown.
        /// </summary>
        internal void ForwardMessage(string title, string message) => Owner.ShowMessageAsync(title, message);
        /// <summary>
        /// Completes the awaited result from the window's DialogResult; later calls are ignored
        /// because TrySetResult is used.
        /// </summary>
        internal void OnComplianceDialogClosed(object? sender, EventArgs e) => ResultSource.TrySetResult(Dialog.DialogResult);
    }
    /// <summary>
    /// The relay fields keep the exact delegate instances added to the view model's events, so
    /// UnsubscribeEvents can remove them. This matters because each SubscribeEvents call builds a
    /// new SubdivisionActionHandler, whose methods would not match delegates bound to another
    /// instance.
    /// </summary>
    private sealed class CompliancePanelContext
    {
        public Action<string, string>? MessageRelay;
        public Func<Task>? BoundarySelectionRelay;
        public Func<string, string, Task>? BoundaryCreateRelay;
        public ComplianceDialogContext Owner = default!;

        internal void SubscribeEvents(Action<SubdivisionComplianceDialogResult> handler)
        {
            // The action handler wraps the close handler, so boundary selection and creation
            // requests from the view model end the dialog with the matching action instead of
            // running inline.
            var actionHandler = new SubdivisionActionHandler();
            actionHandler.Parent = this;
            actionHandler.Handler = handler;
            // The handler passed in is added as is, which is why UnsubscribeEvents can remove it
            // using the same handler argument.
            Owner.ViewModel.RequestClose += actionHandler.Handler;
            // The forwarder is created only on the first subscription and stored on Owner, so
            // later subscriptions reuse the same instance.
            MessageRelay = Owner.MessageHandler ??= new Action<string, string>(Owner.ForwardMessage);
            BoundarySelectionRelay = actionHandler.RunBoundarySelection;
            BoundaryCreateRelay = actionHandler.RunBoundaryCreation;
            Owner.ViewModel.RequestMessage += MessageRelay;
            Owner.ViewModel.RequestBoundarySelection += BoundarySelectionRelay;
            Owner.ViewModel.RequestCreateBoundary += BoundaryCreateRelay;
        }

        /// <summary>
        /// Expects the handler that was given to SubscribeEvents. Relays that were never set are
        /// null and are skipped.
        /// </summary>
        internal void UnsubscribeEvents(Action<SubdivisionComplianceDialogResult> handler)
        {
            Owner.ViewModel.RequestClose -= handler;
            if (MessageRelay != null)
            {
                Owner.ViewModel.RequestMessage -= MessageRelay;
            }

            if (BoundarySelectionRelay != null)
                Owner.ViewModel.RequestBoundarySelection -= BoundarySelectionRelay;
            if (BoundaryCreateRelay != null)
                Owner.ViewModel.RequestCreateBoundary -= BoundaryCreateRelay;
        }
    }
    /// <summary>
    /// The dialog's result for the given action, built from the view model's current values.
    /// </summary>
    private static SubdivisionComplianceDialogResult BuildSubdivisionComplianceResult(SubdivisionComplianceDialogViewModel viewModel, SubdivisionComplianceDialogAction action)
        => viewModel.BuildResult(action);

    /// <summary>
    /// Collects the parcel area picked on the drawing for a dialog that asks for an area.
    /// </summary>
    private sealed class DialogClosure
    {
        public MainView View = default!;
        public double? Value;

        /// <summary>
        /// Lets the user pick a parcel area on the drawing; the value stays null until a pick
        /// completes.
        /// </summary>
        internal async Task PickParcelAreaAsync()
        {
            // With no view model on the view, nothing is picked and Value keeps whatever it held
            // before.
            if (View.ViewModel is { } viewModel)
            {
                Value = await viewModel.PickParcelAreaAsync();
            }
        }
    }

    /// <summary>
    /// Binds a handler to the adjoining parcel dialog's close event for the duration of the dialog.
    /// </summary>
    private sealed class AdjoiningParcelBinding
    {
        public AdjoiningParcelDialogViewModel Dialog = default!;
        internal void Subscribe(Action<bool> handler) => Dialog.RequestClose += handler;
        internal void Unsubscribe(Action<bool> handler) => Dialog.RequestClose -= handler;
    }

    /// <summary>
    /// Besides the close binding, carries the view so the selection flow can reach its guarded
    /// runner.
    /// </summary>
    private sealed class AdjoiningParcelInfoBinding
    {
        public MainView View = default!;
        public AdjoiningParcelInfoDialogViewModel Dialog = default!;
        internal void Subscribe(Action<AdjoiningParcelInfoDialogResult?> handler) => Dialog.RequestClose += handler;
        internal void Unsubscribe(Action<AdjoiningParcelInfoDialogResult?> handler) => Dialog.RequestClose -= handler;
    }

    /// <summary>
    /// On mobile the info panel stays open while the user works on the drawing; the drawing
    /// actions run with the keypad and overlay set aside, through the view's guard.
    /// </summary>
    private sealed class AdjoiningParcelSelectionFlow
    {
        public AdjoiningParcelInfoBinding InfoBinding = default!;
        public Func<Task<AdjoiningParcelInfoSelectionResult>> SelectionProvider = default!;
        public Func<Task> ConfirmAction = default!;

        /// <summary>
        /// The result is assigned inside the guarded lambda. If the guard does not run the
        /// provider, the caller gets the default value rather than a selection.
        /// </summary>
        internal async Task<AdjoiningParcelInfoSelectionResult> RunSelectionAsync()
        {
            AdjoiningParcelInfoSelectionResult result = default!;
            await InfoBinding.View.RunGuardedAsync(async () => result = await SelectionProvider());
            return result;
        }

        /// <summary>
        /// The confirm action goes through the same guard as the selection, so both drawing actions
        /// see the same keypad and overlay handling.
        /// </summary>
        internal Task ShowAdjoiningLinesAsync() => InfoBinding.View.RunGuardedAsync(ConfirmAction);
    }

    private sealed class AdjoiningParcelLinesBinding
    {
        public AdjoiningParcelLinesDialogViewModel Dialog = default!;
        internal void Subscribe(Action<bool> handler) => Dialog.RequestClose += handler;
        internal void Unsubscribe(Action<bool> handler) => Dialog.RequestClose -= handler;
    }

    /// <summary>
    /// Turns the compliance view model's boundary requests into a close of the dialog with a
    /// specific action, built from the view model's current values.
    /// </summary>
    private sealed class SubdivisionActionHandler
    {
        public Action<SubdivisionComplianceDialogResult> Handler = default!;
        public CompliancePanelContext Parent = default!;

        internal Task RunBoundarySelection()
        {
            // Completes at once after raising the close; the actual selection happens after the
            // dialog reports this action.
            Handler(MainView.BuildSubdivisionComplianceResult(Parent.Owner.ViewModel, SubdivisionComplianceDialogAction.SelectBoundary));
            return Task.CompletedTask;
        }

        internal Task RunBoundaryCreation(string boundaryName, string boundaryKind)
        {
            // The name is compared case-insensitively with one localized string: a match chooses
            // the park and playground action, and any other name, including an empty one, chooses
            // community facilities.
            Handler(MainView.BuildSubdivisionComplianceResult(Parent.Owner.ViewModel,
                boundaryName.Equals(StringTable.CachedString12928(), StringComparison.OrdinalIgnoreCase)
                    ? SubdivisionComplianceDialogAction.CreateParkPlayground
                    : SubdivisionComplianceDialogAction.CreateCommunityFacilities));
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Lets the audit report dialog's parameterless close event be attached and detached through
    /// delegates.
    /// </summary>
    private sealed class AuditReportContext
    {
        public AuditReportDrawingDialogViewModel ViewModel = default!;
        internal void SubscribeClose(Action handler) => ViewModel.RequestClose += handler;
        internal void UnsubscribeClose(Action handler) => ViewModel.RequestClose -= handler;
    }
    /// <summary>
    /// Same close binding, taken from the multi-sketch plan panel, whose result may be null.
    /// </summary>
    private sealed class MultiSketchPlanClosure
    {
        public MultiSketchPlanPanel Panel = default!;
        internal void SubscribeClose(Action<MultiSketchPlanDialogResult?> handler) => Panel.RequestClose += handler;
        internal void UnsubscribeClose(Action<MultiSketchPlanDialogResult?> handler) => Panel.RequestClose -= handler;
    }
    /// <summary>
    /// Close binding for the date picker panel; the string passed on close may be null.
    /// </summary>
    private sealed class DatePickerPanelContext
    {
        public SurveyDatePickerPanel Panel = default!;
        internal void SubscribeClose(Action<string?> handler) => Panel.RequestClose += handler;
        internal void UnsubscribeClose(Action<string?> handler) => Panel.RequestClose -= handler;
    }
    /// <summary>
    /// Close binding for the custom attributes panel, passing a bool on close.
    /// </summary>
    private sealed class CustomAttributesPanelContext
    {
        public SeltaNoCustomAttributesPanel Panel = default!;
        internal void SubscribeClose(Action<bool> handler) => Panel.RequestClose += handler;
        internal void UnsubscribeClose(Action<bool> handler) => Panel.RequestClose -= handler;
    }
    /// <summary>
    /// The find dialog raises a parameterless close, so it is adapted to a handler that takes an
    /// object and always receives null.
    /// </summary>
    private sealed class FindTextClosure
    {
        public FindTextViewModel ViewModel = default!;
        public Action? CloseHandler;
        internal void SubscribeFindClose(Action<object?> handler)
        {
            // The lambda is stored because a newly written lambda would not equal this one, and
            // removal would do nothing. A second subscribe overwrites the stored wrapper.
            CloseHandler = () => handler.Invoke(null);
            ViewModel.RequestClose += CloseHandler;
        }

        internal void UnsubscribeFindClose(Action<object?> handler)
        {
            if (CloseHandler != null)
            {
                ViewModel.RequestClose -= CloseHandler;
            }
        }
    }
    /// <summary>
    /// Close binding for the JSON import panel; the result may be null.
    /// </summary>
    private sealed class NodJsonImportClosure
    {
        public NodJsonImportPanel Panel = default!;
        internal void SubscribeClose(Action<NodJsonImportDialogResult?> handler) => Panel.RequestClose += handler;
        internal void UnsubscribeClose(Action<NodJsonImportDialogResult?> handler) => Panel.RequestClose -= handler;
    }
    /// <summary>
    /// Binds to the preview content's image close event, which carries the list of image paths.
    /// </summary>
    private sealed class OpenScalcPreviewClosure
    {
        public OpenScalcPreviewDialogContent Content = default!;
        internal void SubscribeImagesClose(Action<IReadOnlyList<string>> handler) => Content.RequestCloseImages += handler;
        internal void UnsubscribeImagesClose(Action<IReadOnlyList<string>> handler) => Content.RequestCloseImages -= handler;
    }
    /// <summary>
    /// A multicast callback holder; invoking it with no callbacks attached does nothing.
    /// </summary>
    private sealed class ActionRelay
    {
        public Action? Callback;

        internal void InvokeCallback() => Callback?.Invoke();
        internal void AddCallback(Action handler) => Callback += handler;
        internal void RemoveCallback(Action handler) => Callback -= handler;
    }
    /// <summary>
    /// State for one recent-file row: the path to open, the opener to call and the scroll viewer to
    /// reset.
    /// </summary>
    private sealed class FileOpenRowState
    {
        public ScrollViewer ScrollViewer = default!;
        public Func<string, Task<FileOpenResult>> FileOpener = default!;
        public string Path = default!;
        public Action Callback = default!;

        internal void ResetScrollOffset(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Returns the scroll position to the top-left corner when the row is attached to the
            // visual tree.
            ScrollViewer.Offset = new Vector(0, 0);
        }

        internal void InvokeCallback(object? sender, RoutedEventArgs e)
        {
            Callback();
        }
    }
    private sealed class ButtonClickClosure
    {
        public Avalonia.Controls.Button Button = default!;
        public FileOpenRowState Closure = default!;

        /// <summary>
        /// Being async void, this handler catches all exceptions itself. The button is disabled
        /// while the file opens so it cannot be clicked again. On success the original label comes
        /// back; on a failed result or an exception it shows the missing-file text. It is
        /// re-enabled in finally either way.
        /// </summary>
        internal async void OnButtonClick(object? sender, RoutedEventArgs e)
        {
            // A button with no content falls back to the default button text, which is then
            // restored after a successful open.
            var originalLabel = Button.Content?.ToString() ?? StringTable.DefaultButtonText();
            Button.IsEnabled = false;
            Button.Content = StringTable.OpeningText();

            try
            {
                var result = await Closure.FileOpener(Closure.Path);
                Button.Content = result.Succeeded ? originalLabel : StringTable.MissingFileText();
            }
            catch (Exception ex)
            {
                // The log message is the failure text followed directly by the path.
                AppLogger.LogException(ex, StringTable.OpenRecentFileFailedText() + Closure.Path);
                Button.Content = StringTable.MissingFileText();
            }
            finally
            {
                Button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Connects the XData list view model to its window and to the view's canvas.
    /// </summary>
    private sealed class XDataListCapture
    {
        public XDataListViewModel ViewModel = default!;
        public MainView Owner = default!;
        public Window Window = default!;

        internal void SubscribeClose(Action handler) => ViewModel.RequestClose += handler;

        internal void UnsubscribeClose(Action handler) => ViewModel.RequestClose -= handler;

        /// <summary>
        /// The canvas is redrawn only after the pick-and-show finishes; because the method returns
        /// void, callers cannot wait for it.
        /// </summary>
        internal async void RefreshAsync()
        {
            await ViewModel.PickAndShowAsync();
            Owner.cadCanvas.InvalidateVisual();
        }

        internal void CloseWindow() => Window.Close();
    }

    /// <summary>
    /// Runs an entity pick as a CAD command and hands the picked entity back through ResultSource.
    /// </summary>
    private sealed class EntitySelectionContext
    {
        public MainWindowViewModel ViewModel = default!;
        public TaskCompletionSource<ScEntity?> ResultSource = default!;
        public MainView Owner = default!;
        public Action<ScEntity>? EntityHandler;

        internal async Task PickEntityAsync()
        {
            // The callback is created once and cached, so repeat picks on this context pass the
            // same delegate to the command.
            var cmd = new XDataListPickCommand(ViewModel.Engine, ViewModel.CommandLineService, EntityHandler ??= OnEntityPicked);
            ViewModel.CommandManager.StartCommand(cmd, CadToolKind.Text, false);
            Owner.cadCanvas.InvalidateVisual();

            // This waits until OnEntityPicked or other code completes ResultSource; while the
            // command has not reported an entity, the task stays pending.
            await ResultSource.Task;
        }

        /// <summary>
        /// Only the first pick completes the task; later picks are ignored by TrySetResult.
        /// </summary>
        internal void OnEntityPicked(ScEntity value) => ResultSource.TrySetResult(value);
    }
    /// <summary>
    /// Bridges the plot dialog view model to the view: preview, plot style, saved settings, osnap
    /// and canvas redraws. Calls that go to the view model do nothing when the view has none.
    /// </summary>
    private sealed class PlotDialogCapture
    {
        public MainView Owner = default!;
        public CadDrawing PlotSettingsSource = default!;
        public PlotDialogViewModel ViewModel = default!;
        public Action<Action<bool?>>? CloseSubscriber;
        public Action<Action<bool?>>? CloseUnsubscriber;
        public Action? InvalidateAction;
        public Action<OsnapSettings>? OsnapAdder;
        public Action<OsnapSettings>? OsnapRemover;
        /// <summary>
        /// Previews with the drawing captured in PlotSettingsSource rather than one looked up at
        /// call time.
        /// </summary>
        internal Task ShowPlotPreviewAsync(PlotSettings s) => Owner.ShowPlotPreviewAsync(PlotSettingsSource, s);
        internal void SetPlotStyleTable(string f) => Owner.ViewModel?.SetPlotStyleTable(f);
        /// <summary>
        /// The canvas bounds are cast from double to float to form the width and height pair.
        /// </summary>
        internal (float Width, float Height) GetViewSize() => ((float)Owner.cadCanvas.Bounds.Width, (float)Owner.cadCanvas.Bounds.Height);
        internal void SavePreviousPlotSettings(PlotSettings s) => Owner.ViewModel?.SavePreviousPlotSettings(s);
        internal void SubscribeClose(Action<bool?> handler) => ViewModel.RequestClose += handler;
        internal void UnsubscribeClose(Action<bool?> handler) => ViewModel.RequestClose -= handler;
        internal void InvalidatePlot() => Owner.cadCanvas.InvalidateVisual();
        internal void ApplyOsnap(OsnapSettings s) => Owner.ViewModel?.ApplyOsnapSettings(s);
        internal void RemoveOsnap(OsnapSettings s) => Owner.ViewModel?.ApplyOsnapSettings(s);
    }
    /// <summary>
    /// Closes the plot dialog window, passing the nullable bool through as the window's result.
    /// </summary>
    private sealed class PlotDialogCloseHandler
    {
        public Window Window = default!;
        internal void CloseWithResult(bool? r) => Window.Close(r);
    }
    /// <summary>
    /// Close binding for page setup; the close code becomes the window's result.
    /// </summary>
    private sealed class PlotPageSetupCapture
    {
        public PlotPageSetupDialogViewModel ViewModel = default!;
        public Window Window = default!;

        internal void SubscribeClose(Action<DialogCloseCode> handler) => ViewModel.RequestClose += handler;
        internal void UnsubscribeClose(Action<DialogCloseCode> handler) => ViewModel.RequestClose -= handler;
        internal void CloseWithCode(DialogCloseCode code) => Window.Close(code);
    }
    /// <summary>
    /// Holds the preview window so it can be closed through a plain delegate.
    /// </summary>
    private sealed class PlotPreviewCapture
    {
        public Window Window = default!;
        internal void CloseWindow() => Window.Close();
    }
    /// <summary>
    /// Adapts the preview dialog's parameterless close to a handler that takes an object, storing
    /// the wrapper so it can be removed later.
    /// </summary>
    private sealed class PlotPreviewClosure
    {
        public Action? CloseHandler;

        internal void SubscribeClose(Action<object?> handler)
        {
            CloseHandler = () => handler(null);
            Dialog.RequestClose += CloseHandler;
        }

        internal void UnsubscribeClose(Action<object?> handler)
        {
            if (CloseHandler != null)
                Dialog.RequestClose -= CloseHandler;
        }

        public PlotPreviewDialog Dialog = default!;
    }
    /// <summary>
    /// ResultText records which button closed the window. It stays null when the Close button or
    /// any other path closes it before OK or Cancel is clicked.
    /// </summary>
    private sealed class ButtonHandlers
    {
        public string? ResultText;
        public Window Window = default!;
        internal void OnOkClick(object? sender, RoutedEventArgs e)
        {
            ResultText = StringTable.OkResultText();
            Window.Close();
        }

        internal void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            ResultText = StringTable.CancelResultText();
            Window.Close();
        }

        internal void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Window.Close();
        }
    }
    /// <summary>
    /// Multicast relay for a string choice made on mobile; raising it with no subscribers does
    /// nothing.
    /// </summary>
    private sealed class MobileChoiceRelay
    {
        public Action<string>? Handler;

        internal void Raise(string value) => Handler?.Invoke(value);
        internal void Subscribe(Action<string> handler) => Handler += handler;
        internal void Unsubscribe(Action<string> handler) => Handler -= handler;
    }
    /// <summary>
    /// The wizard's close request text, which may be null, becomes the window's result.
    /// </summary>
    private sealed class PlotStyleWizardClosure
    {
        public PlotStyleWizard Wizard = default!;
        public Window Window = default!;

        internal void SubscribeClose(Action<string?> handler) => Wizard.RequestClosePanel += handler;
        internal void UnsubscribeClose(Action<string?> handler) => Wizard.RequestClosePanel -= handler;
        internal void CloseWithText(string? p) => Window.Close(p);
    }
    /// <summary>
    /// Same pattern as the wizard: the editor's close request text becomes the window's result.
    /// </summary>
    private sealed class PlotStyleEditorClosure
    {
        public PlotStyleEditor Editor = default!;
        public Window Window = default!;

        internal void SubscribeClose(Action<string?> handler) => Editor.RequestClosePanel += handler;
        internal void UnsubscribeClose(Action<string?> handler) => Editor.RequestClosePanel -= handler;
        internal void CloseWithText(string? p) => Window.Close(p);
    }
    private sealed partial class PanelCloseRelay
    {
        /// <summary>
        /// Owner, Manager and OwnerWindow must all be set, because each method reads one of them.
        /// </summary>
        public MainView Owner = default!;
        public PlotStyleManager Manager = default!;
        public Window OwnerWindow = default!;

        /// <summary>
        /// Opens the view's plot style editor with the suggested name and returns its result, which
        /// may be null.
        /// </summary>
        internal async Task<string?> ShowPlotStyleEditorAsync(string suggestedName) => await Owner.ShowPlotStyleEditorAsync(suggestedName);
        internal void SetPlotStyleTable(string? plotStyleName) => Owner.ViewModel?.SetPlotStyleTable(plotStyleName);
        internal void SubscribeClosePanel(Action<string> handler) => Manager.RequestClosePanel += handler;
        internal void UnsubscribeClosePanel(Action<string> handler) => Manager.RequestClosePanel -= handler;
        internal void CloseWithResult(string p) => OwnerWindow.Close(p);
    }
}
