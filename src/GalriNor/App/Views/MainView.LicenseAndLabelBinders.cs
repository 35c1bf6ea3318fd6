/*
 * Nested helper classes of MainView that connect a caller's handler to a dialog view model's
 * events and later detach it. Most classes hold one view model and add or remove the caller's
 * delegate on its RequestClose event. The license, license-status and license-dashboard binders
 * instead attach adapter delegates that they create and store. Unsubscribe then removes those
 * stored instances and ignores the delegate passed to it. The license pair also shares
 * clipboard-copy and navigation delegates, cached on an owner object. The volume helper builds a
 * save-as request for reports, and the parcel calculator runner re-lays out the view when one view
 * model property changes.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Terrain;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Subscribe and Unsubscribe forward the delegate unchanged, so the caller must pass an equal
    /// delegate to both. Removing a delegate that is not attached does nothing, and the original
    /// stays subscribed.
    /// </summary>
    private sealed class AddSpacesClosure
    {
        /// <summary>
        /// null! only silences the nullable warning; ViewModel must be assigned before Subscribe or
        /// Unsubscribe runs, or the event access throws.
        /// </summary>
        public AddSpacesToTextDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<AddSpacesToTextDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<AddSpacesToTextDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Holds the state the license-dialog binder needs: the view for clipboard and dialog access,
    /// and the view model whose events are wired. The two handler fields cache delegates so
    /// repeated subscriptions reuse the same instances.
    /// </summary>
    private sealed class LicenseDialogActions
    {
        public MainView View = null!;
        public StandaloneLicenseDialogViewModel LicenseDialogViewModel = null!;
        public Action<string>? CopyHandler;
        public Action? ShowStatusHandler;

        /// <summary>
        /// async void lets the method fit Action&lt;string&gt;. The event raiser gets control back
        /// at the first await and cannot observe completion or errors.
        /// </summary>
        internal async void CopyTextAsync(string text)
        {
            // When the view is not attached to a TopLevel, or that TopLevel has no clipboard, the
            // text is dropped without any message.
            IClipboard? clipboard = TopLevel.GetTopLevel(View)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text);
            }
        }

        internal async void ShowStatusAsync()
        {
            // Opens the status dialog on a fresh view model built with a null argument, awaiting
            // it without returning anything to the event raiser.
            await View.ShowStandaloneLicenseStatusDialog(new StandaloneLicenseStatusDialogViewModel(null));
        }
    }

    /// <summary>
    /// Unsubscribe removes only the delegates that Subscribe stored here, so the two must be called
    /// on the same instance and in that order.
    /// </summary>
    private sealed class LicenseDialogEventBinder
    {
        public Action? CloseHandler;
        public Action<string>? CopyHandler;
        public Action? ShowStatusHandler;
        public LicenseDialogActions Owner = null!;

        /// <summary>
        /// RequestClose takes no arguments while the caller's handler takes one, so a
        /// LicenseCloseInvoker closes over the handler and calls it with null.
        /// </summary>
        internal void Subscribe(Action<object?> handler)
        {
            LicenseCloseInvoker invoker = new LicenseCloseInvoker();
            invoker.Handler = handler;
            CloseHandler = invoker.InvokeWithNull;
            // ??= creates the delegate on Owner only the first time. A later Subscribe through the
            // same owner reuses that instance, which keeps it removable by reference.
            CopyHandler = Owner.CopyHandler ??= new Action<string>(Owner.CopyTextAsync);
            ShowStatusHandler = Owner.ShowStatusHandler ??= new Action(Owner.ShowStatusAsync);
            Owner.LicenseDialogViewModel.RequestClose += CloseHandler;
            Owner.LicenseDialogViewModel.RequestCopy += CopyHandler;
            Owner.LicenseDialogViewModel.RequestShowStatus += ShowStatusHandler;
        }

        /// <summary>
        /// The handler parameter is not used. If Subscribe never ran, all three fields are null and
        /// nothing is removed.
        /// </summary>
        internal void Unsubscribe(Action<object?> handler)
        {
            if (CloseHandler != null)
            {
                Owner.LicenseDialogViewModel.RequestClose -= CloseHandler;
            }

            if (CopyHandler != null)
            {
                Owner.LicenseDialogViewModel.RequestCopy -= CopyHandler;
            }

            if (ShowStatusHandler != null)
            {
                Owner.LicenseDialogViewModel.RequestShowStatus -= ShowStatusHandler;
            }
        }
    }

    /// <summary>
    /// Adapter from a parameterless event to an Action&lt;object?&gt;; Handler must be set before
    /// the event fires.
    /// </summary>
    private sealed class LicenseCloseInvoker
    {
        public Action<object?> Handler = null!;

        internal void InvokeWithNull()
        {
            Handler(null);
        }
    }

    /// <summary>
    /// Counterpart of LicenseDialogActions for the status dialog. Its navigation delegate opens the
    /// license form instead of the status view.
    /// </summary>
    private sealed class StandaloneLicenseStatusClosure
    {
        public MainView View = null!;
        public StandaloneLicenseStatusDialogViewModel StatusDialogViewModel = null!;
        public Action<string>? CopyHandler;
        public Action? OpenLicenseFormHandler;

        internal async void CopyTextAsync(string text)
        {
            IClipboard? clipboard = TopLevel.GetTopLevel(View)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text);
            }
        }

        /// <summary>
        /// RefreshAsync runs only after the license dialog's task completes, so the status view
        /// model reloads whatever that dialog changed.
        /// </summary>
        internal async void RunLicenseFlowAsync()
        {
            await View.ShowStandaloneLicenseDialog(new StandaloneLicenseDialogViewModel(null, null, null, null));
            await StatusDialogViewModel.RefreshAsync();
        }
    }

    /// <summary>
    /// Same wiring pattern as LicenseDialogEventBinder, applied to the status dialog's close, copy
    /// and open-license-form events.
    /// </summary>
    private sealed class StandaloneLicenseStatusViewClosure
    {
        public Action? CloseHandler;
        public Action<string>? CopyHandler;
        public Action? OpenLicenseFormHandler;
        public StandaloneLicenseStatusClosure Owner = null!;

        internal void Subscribe(Action<object?> handler)
        {
            StatusCloseInvoker invoker = new StatusCloseInvoker();
            invoker.Handler = handler;
            CloseHandler = invoker.InvokeWithNull;
            // Shares the cached copy delegate on Owner, created on first use with ??=.
            CopyHandler = Owner.CopyHandler ??= new Action<string>(Owner.CopyTextAsync);
            OpenLicenseFormHandler = Owner.OpenLicenseFormHandler ??= new Action(Owner.RunLicenseFlowAsync);
            Owner.StatusDialogViewModel.RequestClose += CloseHandler;
            Owner.StatusDialogViewModel.RequestCopy += CopyHandler;
            Owner.StatusDialogViewModel.RequestOpenLicenseForm += OpenLicenseFormHandler;
        }

        /// <summary>
        /// Ignores its argument and detaches the stored delegates, skipping any that Subscribe
        /// never set.
        /// </summary>
        internal void Unsubscribe(Action<object?> handler)
        {
            if (CloseHandler != null)
            {
                Owner.StatusDialogViewModel.RequestClose -= CloseHandler;
            }

            if (CopyHandler != null)
            {
                Owner.StatusDialogViewModel.RequestCopy -= CopyHandler;
            }

            if (OpenLicenseFormHandler != null)
            {
                Owner.StatusDialogViewModel.RequestOpenLicenseForm -= OpenLicenseFormHandler;
            }
        }
    }

    private sealed class StatusCloseInvoker
    {
        public Action<object?> Handler = null!;

        internal void InvokeWithNull()
        {
            Handler(null);
        }
    }

    /// <summary>
    /// Only the close event is wired, through the same null-argument adapter pattern used by the
    /// license binders.
    /// </summary>
    private sealed class LicenseDashboardBinder
    {
        public LicenseDashboardViewModel ViewModel = null!;
        public Action? CloseHandler;

        internal void Subscribe(Action<object?> handler)
        {
            LicenseDashboardInvoker invoker = new LicenseDashboardInvoker();
            invoker.Handler = handler;
            CloseHandler = invoker.InvokeWithNull;
            ViewModel.RequestClose += CloseHandler;
        }

        internal void Unsubscribe(Action<object?> handler)
        {
            if (CloseHandler != null)
            {
                ViewModel.RequestClose -= CloseHandler;
            }
        }
    }

    private sealed class LicenseDashboardInvoker
    {
        public Action<object?> Handler = null!;

        internal void InvokeWithNull()
        {
            Handler(null);
        }
    }

    /// <summary>
    /// Two events end up at one caller handler: a close result passes through unchanged, and a
    /// layer pick is turned into a result that carries the picked target.
    /// </summary>
    private sealed class ConformanceReportBinder
    {
        public ConformanceReportDialogViewModel ViewModel = null!;
        public Action<ConformanceReportDialogResult>? CloseHandler;
        public Action<ConformanceReportLayerPickTarget>? LayerPickHandler;

        internal void Subscribe(Action<ConformanceReportDialogResult> handler)
        {
            ConformanceReportLayerPickForwarder forwarder = new ConformanceReportLayerPickForwarder();
            forwarder.ResultHandler = handler;
            // The caller's delegate is stored as-is, so Unsubscribe removes exactly the instance
            // that Subscribe added.
            CloseHandler = forwarder.ResultHandler;
            // A new forwarder is created on every Subscribe. Only the latest delegate is kept for
            // removal.
            LayerPickHandler = forwarder.ForwardLayerPick;
            ViewModel.RequestClose += CloseHandler;
            ViewModel.RequestLayerPick += LayerPickHandler;
        }

        /// <summary>
        /// The handler parameter is not used; removal relies on the delegates stored by Subscribe.
        /// </summary>
        internal void Unsubscribe(Action<ConformanceReportDialogResult> handler)
        {
            if (CloseHandler != null)
            {
                ViewModel.RequestClose -= CloseHandler;
            }

            if (LayerPickHandler != null)
            {
                ViewModel.RequestLayerPick -= LayerPickHandler;
            }
        }
    }

    private sealed class ConformanceReportLayerPickForwarder
    {
        public Action<ConformanceReportDialogResult> ResultHandler = null!;

        /// <summary>
        /// Wraps the pick target in a ConformanceReportDialogResult so the caller sees picks and
        /// closes through one result type.
        /// </summary>
        internal void ForwardLayerPick(ConformanceReportLayerPickTarget target)
        {
            ResultHandler(new ConformanceReportDialogResult(target));
        }
    }

    /// <summary>
    /// Plain pass-through binder: the caller's delegate is added to and removed from RequestClose
    /// directly.
    /// </summary>
    private sealed class ConformityDialogBinder
    {
        public ConformityDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<ConformityDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<ConformityDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class ArcToSegmentsContext
    {
        public ArcToSegmentsDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<ArcToSegmentsDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<ArcToSegmentsDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class CornerTreatmentDialogBinder
    {
        public CornerTreatmentDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<CornerTreatmentDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<CornerTreatmentDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class CalloutLabelClosure
    {
        public CalloutLabelDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<CalloutLabelDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<CalloutLabelDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// The view model is ClaimantLabelManualViewModel, but the event carries
    /// ClaimantLabelDialogResult, so the handler type follows the result rather than the class
    /// name.
    /// </summary>
    private sealed class ClaimantLabelManualBinder
    {
        public ClaimantLabelManualViewModel ViewModel = null!;

        internal void Subscribe(Action<ClaimantLabelDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<ClaimantLabelDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class LabelParcelNoDialogBinder
    {
        public LabelParcelNoDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<LabelParcelNoDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<LabelParcelNoDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class LabelCornerNosDialogBinder
    {
        public LabelCornerNosDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<LabelCornerNosDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<LabelCornerNosDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// The close event here delivers UpdateTextHeightOptions rather than a type named as a dialog
    /// result.
    /// </summary>
    private sealed class UpdateTextHeightDialogBinder
    {
        public UpdateTextHeightDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<UpdateTextHeightOptions> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<UpdateTextHeightOptions> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class ChangeTextWidthFactorClosure
    {
        public ChangeTextWidthFactorDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<ChangeTextWidthFactorDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<ChangeTextWidthFactorDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class TableClaimantClosure
    {
        public TableClaimantDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<TableClaimantDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<TableClaimantDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Handlers receive PointCoordinateLabelDialogResult, whose name differs from the dialog view
    /// model's name.
    /// </summary>
    private sealed class LabelPointCoordinatesDialogBinder
    {
        public LabelPointCoordinatesDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<PointCoordinateLabelDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<PointCoordinateLabelDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class GeoLabelClosure
    {
        public GeoLabelDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<GeoLabelDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<GeoLabelDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class GridConvergenceDialogBinder
    {
        public GridConvergenceDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<GridConvergenceDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<GridConvergenceDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class CreatePointsDialogBinder
    {
        public CreatePointsDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<CreatePointsDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<CreatePointsDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class InsertRemoveCornerActionDialogBinder
    {
        public InsertRemoveCornerActionDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<InsertRemoveCornerActionDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<InsertRemoveCornerActionDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class ModifyBoundaryVertexModeDialogBinder
    {
        public ModifyBoundaryVertexModeDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<ModifyBoundaryVertexModeDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<ModifyBoundaryVertexModeDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class BlockSelectionModeClosure
    {
        public BlockSelectionModeDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<BlockSelectionModeDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<BlockSelectionModeDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    private sealed class TextToPointsClosure
    {
        public TextToPointsDialogViewModel ViewModel = null!;

        internal void Subscribe(Action<TextToPointsDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<TextToPointsDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }

    /// <summary>
    /// Supplies the save-as flow for volume and grid reports and wires the parameterless close
    /// event of the volume manager view model.
    /// </summary>
    private sealed class VolumeExportCapture
    {
        public MainView View = null!;
        public VolumeManagerDialogViewModel ViewModel = null!;

        internal async Task<string> ExportReportAsync(VolumeReportExportRequest request)
        {
            // IsGridReport decides the file type kind and, below, the default extension, dialog
            // title text and filter label.
            SaveAsFileTypeKind kind = request.IsGridReport ? SaveAsFileTypeKind.GridReport : SaveAsFileTypeKind.VolumeReport;
            // An extension that is null, empty or only whitespace falls back to the per-kind
            // default from StringTable. Any other value is kept as given.
            string extension = string.IsNullOrWhiteSpace(request.DefaultExtension)
                ? request.IsGridReport ? StringTable.bId() : StringTable.aIz()
                : request.DefaultExtension;
            // An extension without a leading '.' gets a StringTable prefix. For example, "csv" is
            // prefixed, while ".csv" is left unchanged.
            if (!extension.StartsWith('.'))
            {
                extension = StringTable.aRH() + extension;
            }

            // Offers two file types, the report kind with its extension and an all-files entry
            // with an empty extension. The report kind and extension are also passed as the
            // preselected choice, and the chosen path string is returned to the caller.
            return await View.ShowSaveAsFileDialogAsync(
                StringTable.dRG(),
                request.SuggestedFileName,
                request.IsGridReport ? StringTable.exs() : StringTable.exS(),
                [
                    new SaveAsFileTypeOption(kind, request.IsGridReport ? StringTable.dmu() : StringTable.dRg(), extension),
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.AllFiles, StringTable.dls(), string.Empty)
                ],
                kind,
                extension,
                true);
        }

        /// <summary>
        /// Only RequestClose is attached here; RequestExportPathAsync is not assigned by this
        /// method.
        /// </summary>
        internal void Subscribe(Action handler)
        {
            ViewModel.RequestClose += handler;
        }

        /// <summary>
        /// Besides detaching the close handler, this clears RequestExportPathAsync, so the view
        /// model holds no export callback afterward, whoever set it.
        /// </summary>
        internal void Unsubscribe(Action handler)
        {
            ViewModel.RequestClose -= handler;
            ViewModel.RequestExportPathAsync = null;
        }
    }

    private sealed partial class ParcelCalculatorDialogRunner
    {
        public MainView View = null!;
        public PartitionDialogViewModel ViewModel = null!;
        public PartitionDialog Dialog = null!;

        /// <summary>
        /// Every property change other than the one matched by the StringTable name returns early,
        /// so only that property triggers a resize.
        /// </summary>
        internal void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != StringTable.CachedString6403())
            {
                return;
            }

            // The new size is computed from the view model and stored on the view before any
            // layout runs, so the queued layout pass reads the updated value.
            View.measuredSize = GetPartitionDialogSize(ViewModel);
            // Post queues RefreshLayout at Render priority instead of calling it now. The layout
            // therefore runs later on the UI thread, after this handler returns.
            Dispatcher.UIThread.Post(RefreshLayout, DispatcherPriority.Render);
        }

        internal void RefreshLayout()
        {
            // Called through the dispatcher queue, never directly from the property-change
            // handler.
            View.ApplyLayout(true);
        }

        internal void Subscribe(Action<PartitionDialogResult> handler)
        {
            ViewModel.RequestClose += handler;
        }

        /// <summary>
        /// As with the other plain binders, the same delegate given to Subscribe must be passed
        /// here for the removal to take effect.
        /// </summary>
        internal void Unsubscribe(Action<PartitionDialogResult> handler)
        {
            ViewModel.RequestClose -= handler;
        }
    }
}
