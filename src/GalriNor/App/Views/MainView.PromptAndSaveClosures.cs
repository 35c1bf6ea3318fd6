/*
 * Nested helper classes of MainView that hold the state captured by prompts, dialogs, pointer
 * gestures and save operations. They expose that state through small instance methods that can be
 * passed as delegates or event handlers. Many pair a Subscribe method, which attaches a handler to
 * a dialog's or view model's close event, with an Unsubscribe method that detaches it afterward.
 * Some adapt signatures: invoker objects wrap an Action<object> or Action<bool> callback as a
 * parameterless Action and store it in a CloseHandler field, so that Unsubscribe removes the same
 * delegate instance. Others relay button clicks, release pointer capture, move focus, start a
 * toolbar drag, render the CAD canvas to an image file, or count down to an automatic save choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Localization;
using ParcelImport;
using Platform;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private sealed partial class PromptContext
    {
        /// <summary>
        /// HandleAttached focuses this box, so it must be assigned before the prompt is attached to
        /// the visual tree, because the field starts as null!.
        /// </summary>
        public TextBox TextBox = null!;
        public Action<string>? Callback;

        /// <summary>
        /// Passes null to the callback rather than the TextBox content, so a listener can tell this
        /// click apart from submitted text.
        /// </summary>
        internal void HandleClick(object? sender, RoutedEventArgs e)
        {
            Callback?.Invoke(null!);
        }

        /// <summary>
        /// Focus is requested only on attachment, when the TextBox is part of the visual tree.
        /// </summary>
        internal void HandleAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            TextBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }

        internal void SetCallback(Action<string> handler)
        {
            Callback = handler;
        }

        /// <summary>
        /// Clears whatever callback is stored, whichever handler is passed in.
        /// </summary>
        internal void ClearCallback(Action<string> handler)
        {
            Callback = null!;
        }
    }

    /// <summary>
    /// Holds the parcel adjustment dialog and its view model so that the suggestion step can open
    /// its own dialog over the adjustment dialog.
    /// </summary>
    private sealed class ResultantAreaSuggestionHandler
    {
        public AdjustParcelDialogViewModel ViewModel = null!;
        public AdjustParcelDialog Dialog = null!;

        /// <summary>
        /// Opens the suggestion dialog modally with Dialog as owner, and completes with the
        /// AdjustmentSuggestion that dialog closes with; Dialog must be set first.
        /// </summary>
        internal Task<AdjustmentSuggestion> ShowSuggestionDialog(IReadOnlyList<AdjustmentSuggestion> suggestions)
        {
            return new ResultantAreaSuggestionDialog(new ResultantAreaSuggestionDialogViewModel(suggestions))
                .ShowDialog<AdjustmentSuggestion>(Dialog);
        }
    }

    /// <summary>
    /// Lets a handler that takes an object listen to the parameterless RequestClose event of
    /// Owner.ViewModel, and keeps the wrapper delegate so it can be detached later.
    /// </summary>
    private sealed class AdjustParcelDialogSubscriber
    {
        public Action? CloseHandler;
        public ResultantAreaSuggestionHandler Owner = null!;

        /// <summary>
        /// Each call builds a new ActionInvoker, and the returned handler is never attached
        /// directly. Only the stored CloseHandler can remove the subscription, because a wrapper
        /// bound to a different invoker instance does not compare equal.
        /// </summary>
        internal void Subscribe(Action<object> handler)
        {
            var invoker = new ActionInvoker();
            invoker.Callback = handler;
            CloseHandler = invoker.InvokeWithNull;
            Owner.ViewModel.RequestClose += CloseHandler;
        }

        /// <summary>
        /// Detaches the stored wrapper rather than the handler argument, then nulls three request
        /// hooks on the view model so it stops holding callbacks from this dialog session.
        /// </summary>
        internal void Unsubscribe(Action<object> handler)
        {
            if (CloseHandler != null)
            {
                Owner.ViewModel.RequestClose -= CloseHandler;
            }
            Owner.ViewModel.RequestFindTextAsync = null;
            Owner.ViewModel.RequestPrintReportAsync = null;
            Owner.ViewModel.RequestShowSuggestionsAsync = null;
        }
    }

    /// <summary>
    /// Adapts an Action&lt;object&gt; to a parameterless Action by invoking it with null, so the
    /// close event carries no value.
    /// </summary>
    private sealed class ActionInvoker
    {
        public Action<object> Callback = null!;

        internal void InvokeWithNull()
        {
            Callback(null!);
        }
    }

    /// <summary>
    /// Follows the same wrapper pattern as AdjustParcelDialogSubscriber for the complex resultant
    /// viewer, and uses ObjectCallbackRelay as the adapter.
    /// </summary>
    private sealed class LotReportComplexResultantViewerSubscriber
    {
        public LotReportComplexResultantViewerDialogViewModel ViewModel = null!;
        public Action? CloseHandler;

        internal void Subscribe(Action<object> handler)
        {
            var relay = new ObjectCallbackRelay();
            relay.Callback = handler;
            CloseHandler = relay.InvokeWithNull;
            ViewModel.RequestClose += CloseHandler;
        }

        /// <summary>
        /// Removes the stored wrapper if one was created, then clears all six request hooks on the
        /// view model.
        /// </summary>
        internal void Unsubscribe(Action<object> handler)
        {
            if (CloseHandler != null)
            {
                ViewModel.RequestClose -= CloseHandler;
            }
            ViewModel.RequestCopyTextAsync = null;
            ViewModel.RequestSaveReportAsync = null;
            ViewModel.RequestFindTextAsync = null;
            ViewModel.RequestSelectReportText = null;
            ViewModel.RequestPrintReportAsync = null;
            ViewModel.RequestShowSuggestionsAsync = null;
        }
    }

    /// <summary>
    /// RequestClose already carries a bool, so the handler is attached as it is; Unsubscribe must
    /// receive that same delegate for the removal to take effect.
    /// </summary>
    private sealed class ResultantLotSuggestionSubscriber
    {
        public ResultantLotSuggestionDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<bool> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<bool> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class ObjectCallbackRelay
    {
        public Action<object> Callback = null!;

        internal void InvokeWithNull()
        {
            Callback(null!);
        }
    }

    /// <summary>
    /// Subscribes a parameterless handler directly. On unsubscribe it also clears the five request
    /// hooks the report dialog view model exposes.
    /// </summary>
    private sealed class LotReportComplexScope
    {
        public LotReportComplexDialogViewModel ViewModel = null!;

        internal void Subscribe(Action handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action handler)
        {
            ViewModel.RequestClose -= handler;
            ViewModel.RequestCopyTextAsync = null;
            ViewModel.RequestSaveReportAsync = null;
            ViewModel.RequestFindTextAsync = null;
            ViewModel.RequestSelectReportText = null;
            ViewModel.RequestPrintReportAsync = null;
        }
    }

    /// <summary>
    /// Attaches and detaches a result handler directly on RequestClose; removal needs the same
    /// delegate instance.
    /// </summary>
    private sealed class CreateTdTableComplexSubscriber
    {
        public CreateTdTableComplexDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<CreateTdTableComplexDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<CreateTdTableComplexDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// One instance is shared by every candidate button: the selection coordinator that receives
    /// the pick and the view whose popup closes.
    /// </summary>
    private sealed class PolylineCandidateContext
    {
        public PolylineSelectionTrayCoordinator Editor = null!;
        public MainView View = null!;
    }

    private sealed class CandidateButtonContext
    {
        /// <summary>
        /// Each button gets its own CandidateButtonContext, so a click reports the polyline bound
        /// to that button.
        /// </summary>
        public ScPolyline Polyline = null!;
        public PolylineCandidateContext Context = null!;

        /// <summary>
        /// Selects the polyline before hiding the popup, so the selection is made while the
        /// candidate list is still shown.
        /// </summary>
        internal void HandleClick(object? sender, RoutedEventArgs e)
        {
            Context.Editor.SelectPolyline(Polyline);
            Context.View.HideCandidatePopup();
        }
    }

    /// <summary>
    /// FocusTarget takes no arguments, so it can be passed wherever a parameterless Action is
    /// expected.
    /// </summary>
    private sealed class ControlFocusRequester
    {
        public Control Target = null!;

        internal void FocusTarget()
        {
            Target.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }
    }

    /// <summary>
    /// Assigns RequestClose instead of adding to it, so only one handler is set at a time.
    /// </summary>
    private sealed class QuickSelectDialogSubscriber
    {
        public QuickSelectDialogViewModel ViewModel = null!;

        internal void SetHandler(Action<QuickSelectDialogResult> handler)
        {
            ViewModel.RequestClose = handler;
        }

        internal void ClearHandler(Action<QuickSelectDialogResult> handler)
        {
            // Sets RequestClose to null whichever handler is passed.
            ViewModel.RequestClose = null;
        }
    }

    /// <summary>
    /// Keeps the press event so that a later callback can release capture on the pointer that
    /// started the float bar drag; Capture(null) releases the capture.
    /// </summary>
    private sealed class FloatBarDragContext
    {
        public PointerPressedEventArgs Args = null!;

        internal void ReleaseCapture()
        {
            Args.Pointer.Capture(null);
        }
    }

    /// <summary>
    /// Holds the pointer-pressed event so capture can be released later from a parameterless call.
    /// </summary>
    private sealed class PressedPointerCapture
    {
        public PointerPressedEventArgs Args = null!;

        internal void ReleaseCapture()
        {
            Args.Pointer.Capture(null);
        }
    }

    /// <summary>
    /// Same release pattern as FloatBarDragContext, used for dragging the location panel.
    /// </summary>
    private sealed class LocationPanelDragContext
    {
        public PointerPressedEventArgs Args = null!;

        internal void ReleaseCapture()
        {
            Args.Pointer.Capture(null);
        }
    }

    /// <summary>
    /// Captures the tapped control and the view so that a later call can find and edit the text box
    /// in the same layer row.
    /// </summary>
    private sealed class LayerRowTapContext
    {
        public Control Control = null!;
        public MainView View = null!;

        /// <summary>
        /// Searches the visual descendants of the tapped control's parent and uses the first
        /// TextBox found. It returns without doing anything if there is no parent or no TextBox.
        /// Otherwise it hooks focus handling before focusing, selects all the text, and then
        /// refreshes the keypad toggle to match the new focus.
        /// </summary>
        internal void SelectAllInTextBox()
        {
            var parent = Control.GetVisualParent();
            var textBox = parent == null
                ? null
                : parent.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
            if (textBox == null)
            {
                return;
            }

            View.HookTextBoxFocus(textBox);
            View.FocusTextBox(textBox);
            textBox.SelectAll();
            View.UpdateKeypadToggle();
        }
    }

    private sealed class PointerReleaseHandler
    {
        public PointerEventArgs Args = null!;

        internal void ReleaseCapture()
        {
            Args.Pointer.Capture(null);
        }
    }

    private sealed class PointerUncaptureHandler
    {
        public PointerEventArgs Args = null!;

        internal void ReleaseCapture()
        {
            Args.Pointer.Capture(null);
        }
    }

    /// <summary>
    /// Captures everything needed to turn a hover into a toolbar drag after a delay. The points and
    /// deltas are fixed when the capture is made, while the hover state is read from the view when
    /// ApplyEditMode runs.
    /// </summary>
    private sealed class ToolbarAnimationCapture
    {
        public CancellationToken CancellationToken;
        public MainView View = null!;
        public ToolbarGroupViewModel Group = null!;
        public Point StartPoint;
        public Point EndPoint;
        public double DeltaX;
        public double DeltaY;

        /// <summary>
        /// Does nothing if the token was cancelled, the hover has ended, or edit mode is not
        /// visible. A null ViewModel counts as not visible because the comparison is != true.
        /// </summary>
        internal void ApplyEditMode()
        {
            if (CancellationToken.IsCancellationRequested || !View.isHoverActive || View.ViewModel?.IsToolbarEditModeVisible != true)
            {
                return;
            }

            // Moves the view from hover into a captured drag: hover and pending tap are cleared.
            // Both stylus positions are seeded from the last hover position, so the drag starts
            // where the pointer rested.
            View.isHoverActive = false;
            View.isCursorCaptured = true;
            View.isTapPending = false;
            View.activeToolbarGroup = Group;
            View.stylusDownPosition = View.hoverPosition;
            View.stylusLastPosition = View.stylusDownPosition;
            // ViewModel cannot be null here, because the guard above returns when it is null.
            View.ViewModel.BeginToolbarDrag(Group.Id, StartPoint.X, StartPoint.Y, EndPoint.X, EndPoint.Y, DeltaX, DeltaY);
        }
    }

    /// <summary>
    /// Maps the permissions dialog's parameterless close event to a bool handler that always
    /// receives true.
    /// </summary>
    private sealed class PermissionsDialogCapture
    {
        public Action? CloseHandler;
        public PermissionsDialogContent Dialog = null!;

        /// <summary>
        /// Stores the TrueCallbackInvoker wrapper in CloseHandler, because only that delegate
        /// instance can later be removed from RequestClose.
        /// </summary>
        internal void Subscribe(Action<bool> handler)
        {
            var invoker = new TrueCallbackInvoker();
            invoker.Callback = handler;
            CloseHandler = invoker.InvokeTrue;
            Dialog.RequestClose += CloseHandler;
        }

        internal void Unsubscribe(Action<bool> handler)
        {
            if (CloseHandler != null)
            {
                Dialog.RequestClose -= CloseHandler;
            }
        }
    }

    /// <summary>
    /// Adapts an Action&lt;bool&gt; to a parameterless Action that always passes true.
    /// </summary>
    private sealed class TrueCallbackInvoker
    {
        public Action<bool> Callback = null!;

        internal void InvokeTrue()
        {
            Callback(true);
        }
    }

    /// <summary>
    /// Attaches a string handler directly to the preview dialog's close event; detaching needs the
    /// same delegate.
    /// </summary>
    private sealed class PreviewHolder
    {
        public OpenScalcPreviewDialogContent Dialog = null!;

        internal void Subscribe(Action<string> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<string> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Gives the preview dialog the view and starting folder it needs to open pickers, and handles
    /// the dialog's close subscription.
    /// </summary>
    private sealed class ScalcFolderPickerHandler
    {
        public MainView View = null!;
        public string InitialFolder = null!;
        public OpenScalcPreviewDialogContent Dialog = null!;

        /// <summary>
        /// Delegates to CustomPickerPanelHost with the view as host and InitialFolder as the
        /// starting location; the title is passed through unchanged.
        /// </summary>
        internal Task<OpenScalcFolderSelection> PickFolder(string title)
        {
            return CustomPickerPanelHost.PickOpenScalcFolderAsync(View, InitialFolder, title);
        }

        /// <summary>
        /// Asks for confirmation before deleting the given folder.
        /// </summary>
        internal Task<bool> ConfirmDeleteFolder(FolderInfo folder)
        {
            return CustomPickerPanelHost.ConfirmDeleteFolderAsync(View, folder);
        }

        internal void Subscribe(Action<string> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<string> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Bundles the view, the browser view model and its dialog. Both browse methods read
    /// CurrentFolder when they are called, not when the context is built, so the prompt shows the
    /// folder the browser currently shows.
    /// </summary>
    private sealed class DrawingDirectoryBrowserContext
    {
        public MainView View = null!;
        public DrawingDirectoryBrowserViewModel ViewModel = null!;
        public DrawingDirectoryBrowserContent Dialog = null!;

        internal Task<string> BrowseFolder(string title)
        {
            // The prompt text is prefilled with the current folder, and the task completes with
            // the string the prompt returns.
            return View.PromptForTextAsync(ViewModel.CurrentFolder, title);
        }

        internal void Subscribe(Action<DrawingDirectoryBrowserResult> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<DrawingDirectoryBrowserResult> handler)
        {
            Dialog.RequestClose -= handler;
        }

        /// <summary>
        /// Behaves the same as BrowseFolder: it prompts with the current folder and the given
        /// title.
        /// </summary>
        internal Task<string> BrowseFolder2(string title)
        {
            return View.PromptForTextAsync(ViewModel.CurrentFolder, title);
        }
    }

    /// <summary>
    /// Attaches the new folder dialog's string close handler directly; Unsubscribe must receive
    /// that same handler.
    /// </summary>
    private sealed class NewFolderClosure
    {
        public NewFolderNameDialogContent Dialog = null!;

        internal void Subscribe(Action<string> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<string> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// PickParentFolder reads ParentDirectory at call time, so a folder chosen earlier in the
    /// dialog becomes the starting point for the next pick.
    /// </summary>
    private sealed class CreateProjectClosure
    {
        public MainView View = null!;
        public CreateProjectDialogViewModel ViewModel = null!;
        public CreateProjectDialogContent Dialog = null!;

        internal Task<CreateProjectFolderSelection> PickParentFolder()
        {
            // The picker title comes from the localized string table.
            return View.PickCreateProjectFolderAsync(StringTable.dnR(), ViewModel.ParentDirectory);
        }

        internal void Subscribe(Action<CreateProjectResult> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<CreateProjectResult> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Raise widens a bool to bool? before invoking. Callback is a multicast delegate, so every
    /// handler added through AddHandler runs and RemoveHandler detaches one of them.
    /// </summary>
    private sealed class NullableBoolEventRelay
    {
        public Action<bool?>? Callback;

        internal void Raise(bool value)
        {
            Callback?.Invoke(value);
        }

        internal void AddHandler(Action<bool?> handler)
        {
            Callback += handler;
        }

        internal void RemoveHandler(Action<bool?> handler)
        {
            Callback -= handler;
        }
    }

    /// <summary>
    /// Attaches the Save As result handler directly to RequestClose; the same delegate must be
    /// passed to Unsubscribe.
    /// </summary>
    private sealed class SaveAsDialogSubscriber
    {
        public SaveAsDialogContent Dialog = null!;

        internal void Subscribe(Action<SaveAsDialogResult> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<SaveAsDialogResult> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Has the same subscribe and unsubscribe behavior as SaveAsDialogSubscriber, used for another
    /// Save As flow.
    /// </summary>
    private sealed class SaveAsDialogCloseSubscriber
    {
        public SaveAsDialogContent Dialog = null!;

        internal void Subscribe(Action<SaveAsDialogResult> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<SaveAsDialogResult> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches and detaches a Save As result handler on the dialog's RequestClose event.
    /// </summary>
    private sealed class SaveAsDialogResultSubscriber
    {
        public SaveAsDialogContent Dialog = null!;

        internal void Subscribe(Action<SaveAsDialogResult> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<SaveAsDialogResult> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Relays a bool to any bool? handlers added through AddHandler; Raise does nothing when none
    /// are attached.
    /// </summary>
    private sealed class ConfirmContext
    {
        public Action<bool?>? Callback;

        internal void Raise(bool value)
        {
            Callback?.Invoke(value);
        }

        internal void AddHandler(Action<bool?> handler)
        {
            Callback += handler;
        }

        internal void RemoveHandler(Action<bool?> handler)
        {
            Callback -= handler;
        }
    }

    /// <summary>
    /// Listens to RequestCloseImages, not RequestClose, so the handler receives the list of image
    /// strings the dialog closes with.
    /// </summary>
    private sealed class ImageListCloseSubscriber
    {
        public OpenScalcPreviewDialogContent Dialog = null!;

        internal void Subscribe(Action<IReadOnlyList<string>> handler)
        {
            Dialog.RequestCloseImages += handler;
        }

        internal void Unsubscribe(Action<IReadOnlyList<string>> handler)
        {
            Dialog.RequestCloseImages -= handler;
        }
    }

    private sealed class SaveTargetContext
    {
        public MainView View = null!;
        public string FilePath = null!;

        /// <summary>
        /// Renders the CAD canvas at its current layout size and writes the result to FilePath.
        /// </summary>
        internal void SaveViewAsBitmap()
        {
            // Ceiling rounds fractional widths up, and Math.Max keeps each side at least 1. For
            // example, bounds of 300.4 by 0 give a 301 by 1 bitmap.
            int width = Math.Max(1, (int)Math.Ceiling(View.cadCanvas.Bounds.Width));
            int height = Math.Max(1, (int)Math.Ceiling(View.cadCanvas.Bounds.Height));
            // At 96 DPI one pixel matches one device-independent unit, so the bitmap size equals
            // the rounded canvas bounds.
            var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96d, 96d));
            bitmap.Render(View.cadCanvas);
            bitmap.Save(FilePath);
        }
    }

    /// <summary>
    /// Runs a countdown inside a save changes window. Each timer tick lowers SecondsRemaining and
    /// rewrites MessageText, and when the count reaches zero the window closes with Save as its
    /// result.
    /// </summary>
    private sealed class SaveChangesCountdownDialog
    {
        public int SecondsRemaining;
        public TextBlock MessageText = null!;
        public Window Window = null!;
        public DispatcherTimer Timer = null!;

        /// <summary>
        /// Puts the remaining seconds between two localized string fragments.
        /// </summary>
        internal string BuildMessage()
        {
            return $"{StringTable.dnr()}{SecondsRemaining}{StringTable.bTa()}";
        }

        internal void CloseWith(SaveChangesChoice choice)
        {
            Window.Close(choice);
        }

        /// <summary>
        /// Starting from 3, the ticks give 2 (text updated), 1 (text updated), then 0, which stops
        /// the timer and closes with Save. The timer is stopped first so that no further tick runs
        /// after the close.
        /// </summary>
        internal void OnTick(object? sender, EventArgs e)
        {
            SecondsRemaining--;
            if (SecondsRemaining <= 0)
            {
                Timer.Stop();
                Window.Close(SaveChangesChoice.Save);
                return;
            }

            MessageText.Text = BuildMessage();
        }

        /// <summary>
        /// Uses the EventHandler signature so it can be attached to an event and start the
        /// countdown at that point.
        /// </summary>
        internal void StartTimer(object? sender, EventArgs e)
        {
            Timer.Start();
        }

        /// <summary>
        /// Uses the EventHandler signature so that attaching it to an event halts the countdown.
        /// </summary>
        internal void StopTimer(object? sender, EventArgs e)
        {
            Timer.Stop();
        }
    }

    /// <summary>
    /// A countdown variant that reports through Callback instead of closing a window. It decrements
    /// and displays the count stored on Owner, so both objects share one SecondsRemaining.
    /// </summary>
    private sealed class SaveChangesCountdownRelay
    {
        public Action<SaveChangesChoice?>? Callback;
        public DispatcherTimer Timer = null!;
        public SaveChangesCountdownDialog Owner = null!;

        internal void Raise(SaveChangesChoice choice)
        {
            Callback?.Invoke(choice);
        }

        /// <summary>
        /// When the shared count reaches zero it stops Timer and passes Save to every attached
        /// handler. Otherwise it refreshes Owner's message with the new count.
        /// </summary>
        internal void OnTick(object? sender, EventArgs e)
        {
            Owner.SecondsRemaining--;
            if (Owner.SecondsRemaining <= 0)
            {
                Timer.Stop();
                Callback?.Invoke(SaveChangesChoice.Save);
                return;
            }

            Owner.MessageText.Text = Owner.BuildMessage();
        }

        internal void AddHandler(Action<SaveChangesChoice?> handler)
        {
            Callback += handler;
        }

        internal void RemoveHandler(Action<SaveChangesChoice?> handler)
        {
            Callback -= handler;
        }
    }

    /// <summary>
    /// Lets buttons be wired before the callback exists, because each click reads Callback when it
    /// happens.
    /// </summary>
    private sealed class DialogCallbackHolder
    {
        public Action<SaveChangesChoice> Callback = null!;
    }

    /// <summary>
    /// Each button gets its own handler with a fixed Choice, and all of them share one holder, so a
    /// click passes its choice to whatever callback the holder has at that moment.
    /// </summary>
    private sealed class ChoiceButtonHandler
    {
        public SaveChangesChoice Choice;
        public DialogCallbackHolder Holder = null!;

        internal void HandleClick(object? sender, RoutedEventArgs e)
        {
            Holder.Callback(Choice);
        }
    }

    /// <summary>
    /// Closes the window with the chosen value as its dialog result.
    /// </summary>
    private sealed class SaveChangesClosure
    {
        public Window Window = null!;

        internal void CloseWith(SaveChangesChoice choice)
        {
            Window.Close(choice);
        }
    }

    /// <summary>
    /// Relays a SaveChangesChoice to nullable-choice handlers; with no handlers attached, Raise
    /// does nothing.
    /// </summary>
    private sealed class SaveChangesChoiceRelay
    {
        public Action<SaveChangesChoice?>? Callback;

        internal void Raise(SaveChangesChoice choice)
        {
            Callback?.Invoke(choice);
        }

        internal void AddHandler(Action<SaveChangesChoice?> handler)
        {
            Callback += handler;
        }

        internal void RemoveHandler(Action<SaveChangesChoice?> handler)
        {
            Callback -= handler;
        }
    }

    /// <summary>
    /// The confirm and cancel buttons close the same window with true or false as its dialog
    /// result.
    /// </summary>
    private sealed class ConfirmWindowCloser
    {
        public Window Window = null!;

        internal void ConfirmClick(object? sender, RoutedEventArgs e)
        {
            Window.Close(true);
        }

        internal void CancelClick(object? sender, RoutedEventArgs e)
        {
            Window.Close(false);
        }
    }

    /// <summary>
    /// Widens a bool result to bool? for every attached handler.
    /// </summary>
    private sealed class ConfirmResultRelay
    {
        public Action<bool?>? Callback;

        internal void Raise(bool value)
        {
            Callback?.Invoke(value);
        }

        internal void AddHandler(Action<bool?> handler)
        {
            Callback += handler;
        }

        internal void RemoveHandler(Action<bool?> handler)
        {
            Callback -= handler;
        }
    }

    /// <summary>
    /// Generic form of DialogCallbackHolder: Callback is read when a click happens, so it can be
    /// assigned after the buttons are wired.
    /// </summary>
    private sealed class CallbackHolder<T>
    {
        public Action<T> Callback = null!;
    }

    /// <summary>
    /// Each instance binds one Value to a button and forwards it to the shared holder's current
    /// callback.
    /// </summary>
    private sealed class CallbackClickInvoker<T>
    {
        public T Value = default!;
        public CallbackHolder<T> Holder = null!;

        internal void HandleClick(object? sender, RoutedEventArgs e)
        {
            Holder.Callback(Value);
        }
    }

    private sealed class CallbackContainer<T>
    {
        public Action<T> Callback = null!;
    }

    /// <summary>
    /// Same as CallbackClickInvoker, but backed by a CallbackContainer.
    /// </summary>
    private sealed class ContainerClickInvoker<T>
    {
        public T Value = default!;
        public CallbackContainer<T> Holder = null!;

        internal void HandleClick(object? sender, RoutedEventArgs e)
        {
            Holder.Callback(Value);
        }
    }

    /// <summary>
    /// Attaches the settings handler directly to the view's RequestClose event, which carries
    /// AppSettings.
    /// </summary>
    private sealed class AppSettingsClosure
    {
        public AppSettingsView Dialog = null!;

        internal void Subscribe(Action<AppSettings> handler)
        {
            Dialog.RequestClose += handler;
        }

        internal void Unsubscribe(Action<AppSettings> handler)
        {
            Dialog.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Turns two parameterless view model events into one result handler. RequestSelectObjects
    /// produces a SelectObjects result and RequestClose produces a Close result.
    /// </summary>
    private sealed class ConvertLayerDialogClosure
    {
        public ConvertLayerDialogViewModel ViewModel = null!;
        public Action? SelectObjectsHandler;
        public Action? CloseHandler;

        /// <summary>
        /// A single invoker serves both events. Both wrappers are stored so Unsubscribe can remove
        /// the exact instances that were attached.
        /// </summary>
        internal void Subscribe(Action<ConvertLayerDialogResult> handler)
        {
            var invoker = new ConvertLayerResultInvoker();
            invoker.Owner = this;
            invoker.Callback = handler;
            SelectObjectsHandler = invoker.InvokeConvertAction;
            CloseHandler = invoker.InvokeAlternateAction;
            ViewModel.RequestSelectObjects += SelectObjectsHandler;
            ViewModel.RequestClose += CloseHandler;
        }

        /// <summary>
        /// Checks each stored wrapper separately, so it also works when Subscribe was never called.
        /// </summary>
        internal void Unsubscribe(Action<ConvertLayerDialogResult> handler)
        {
            if (SelectObjectsHandler != null)
            {
                ViewModel.RequestSelectObjects -= SelectObjectsHandler;
            }
            if (CloseHandler != null)
            {
                ViewModel.RequestClose -= CloseHandler;
            }
        }
    }

    private sealed class ConvertLayerResultInvoker
    {
        public Action<ConvertLayerDialogResult> Callback = null!;
        public ConvertLayerDialogClosure Owner = null!;

        /// <summary>
        /// Reads SelectedDestinationLayer when the event fires, so the result carries the layer
        /// selected at that moment.
        /// </summary>
        internal void InvokeConvertAction()
        {
            Callback(new ConvertLayerDialogResult(ConvertLayerDialogAction.SelectObjects, Owner.ViewModel.SelectedDestinationLayer));
        }

        internal void InvokeAlternateAction()
        {
            Callback(new ConvertLayerDialogResult(ConvertLayerDialogAction.Close, Owner.ViewModel.SelectedDestinationLayer));
        }
    }

    /// <summary>
    /// Attaches the thaw result handler directly; Unsubscribe must receive the same delegate.
    /// </summary>
    private sealed class LayerThawClosure
    {
        public LayerThawDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<LayerThawDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<LayerThawDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Forwards list box interaction to a single string callback. Tap and selection change pass
    /// SelectedItem as a string, which is null when nothing is selected or the item is not a
    /// string. Activation passes null.
    /// </summary>
    private sealed class ListBoxSelectionHandler
    {
        public Action<string>? Callback;
        public ListBox ListBox = null!;

        internal void HandleTapped(object? sender, TappedEventArgs e)
        {
            Callback?.Invoke((ListBox.SelectedItem as string)!);
        }

        internal void HandleActivated(object? sender, RoutedEventArgs e)
        {
            Callback?.Invoke(null!);
        }

        internal void HandleSelectionChanged(object? sender, RoutedEventArgs e)
        {
            Callback?.Invoke((ListBox.SelectedItem as string)!);
        }

        /// <summary>
        /// Set and clear have the same effect as the selection variants below: one stored callback
        /// is replaced or removed, whichever handler is passed to clear.
        /// </summary>
        internal void SetCallback(Action<string> handler)
        {
            Callback = handler;
        }

        internal void ClearCallback(Action<string> handler)
        {
            Callback = null;
        }

        internal void SetSelectionCallback(Action<string> handler)
        {
            Callback = handler;
        }

        internal void ClearSelectionCallback(Action<string> handler)
        {
            Callback = null;
        }
    }

    /// <summary>
    /// Attaches the object snap settings handler directly to the view model's RequestClose.
    /// </summary>
    private sealed class ObjectSnapClosure
    {
        public ObjectSnapSettingsDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<OsnapSettings> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<OsnapSettings> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches and detaches the text style result handler directly.
    /// </summary>
    private sealed class TextStyleClosure
    {
        public TextStyleDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<TextStyleDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<TextStyleDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches the area label result handler directly; detaching needs the same delegate.
    /// </summary>
    private sealed class LabelAreaDialogSubscriber
    {
        public LabelAreaDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<LabelAreaDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<LabelAreaDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// RequestClose carries a nullable start method, so the handler also receives the case where
    /// the dialog closes with null.
    /// </summary>
    private sealed class PolyDirStartMethodHolder
    {
        public PolyDirStartMethodDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<PolylineByDirectionStartMethod?> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<PolylineByDirectionStartMethod?> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches the coordinate result handler directly to the view model's close event.
    /// </summary>
    private sealed class PolyDirCoordinatesHolder
    {
        public PolyDirCoordinatesDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<PolyDirCoordinatesDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<PolyDirCoordinatesDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches and detaches the center label result handler on RequestClose.
    /// </summary>
    private sealed class CenterParcelLabelClosure
    {
        public CenterParcelLabelDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<CenterParcelLabelDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<CenterParcelLabelDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches the block parcel label result handler directly; Unsubscribe removes that same
    /// delegate.
    /// </summary>
    private sealed class LabelBlockParcelHandlers
    {
        public LabelBlockParcelDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<LabelBlockParcelDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<LabelBlockParcelDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches the segment labeler result handler directly to RequestClose.
    /// </summary>
    private sealed class SegmentLabelerClosure
    {
        public SegmentLabelerDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<SegmentLabelerDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<SegmentLabelerDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Attaches and detaches the distance-only label result handler, matching the other view model
    /// subscribers above.
    /// </summary>
    private sealed class LabelDistanceOnlyHandlers
    {
        public LabelDistanceOnlyDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<LabelDistanceOnlyDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<LabelDistanceOnlyDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }
}
