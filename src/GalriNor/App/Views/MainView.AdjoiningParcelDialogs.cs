/*
 * These MainView methods open dialogs and file pickers. Each public Show method tests
 * IsMobileEnvironment: if it is true, the view model's content goes into ShowControlDialog inside
 * the view; otherwise a separate window opens with DialogOwner as owner. The small binding and
 * closure objects carry the view model and give ShowControlDialog a matching pair of subscribe and
 * unsubscribe callbacks. The private helpers save text through a save-as picker, ask for a contour
 * colour, pick a parcel area through RunGuardedAsync, and ask a yes/no overwrite question.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Returns null if the picker yields no usable path, and writes nothing in that case;
        /// otherwise it returns the path it wrote to. Exceptions from the write are not caught
        /// here.
        /// </summary>
        private async Task<string?> SaveCsvOrTextFileAsync(string title, string suggestedFileName, string fileContent)
        {
            // Csv is both the preselected type and the default one, and the Text entry gets an
            // empty string as its third argument.
            string? selectedPath = await ShowSaveAsFileDialogAsync(title, suggestedFileName, StringTable.dPg(), [
                new(SaveAsFileTypeKind.Csv, StringTable.dlS(), StringTable.aIz()),
                new(SaveAsFileTypeKind.Text, StringTable.dls(), string.Empty)
            ], SaveAsFileTypeKind.Csv, StringTable.aIz(), true);
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return null;
            }

            // The whole file is replaced with fileContent.
            await File.WriteAllTextAsync(selectedPath, fileContent);
            return selectedPath;
        }

        /// <summary>
        /// contourIndex is clamped to 1..255 before the short cast, so 0 becomes 1 and 300 becomes
        /// 255; the short? result widens to int?, and null stays null.
        /// </summary>
        private async Task<int?> ShowIntDialogInOwnerAsync(int contourIndex, Window owner)
        {
            ContourColorDialogViewModel viewModel = new ContourColorDialogViewModel((short)Math.Clamp(contourIndex, 1, 255));
            short? color = await ShowContourColorDialogInOwnerAsync(viewModel, owner);
            return color;
        }

        private async Task<double?> PickParcelAreaAsync()
        {
            // The closure holds the view and the result across the RunGuardedAsync call. Whatever
            // closure.Value holds afterwards is returned, which is null if it was never set.
            DialogClosure closure = new();
            closure.View = this;
            // With no ViewModel the guarded action is never started.
            if (ViewModel == null)
            {
                return null;
            }

            closure.Value = null;
            await RunGuardedAsync(closure.PickParcelAreaAsync);
            return closure.Value;
        }

        public async Task<AddSpacesToTextDialogResult?> ShowAddSpacesToTextDialog(AddSpacesToTextDialogViewModel viewModel)
        {
            AddSpacesClosure closure = new();
            closure.ViewModel = viewModel;
            if (IsMobileEnvironment())
            {
                // Subscribe and Unsubscribe are passed in pairs so ShowControlDialog can attach to
                // the view model and later detach from it.
                return await ShowControlDialog<AddSpacesToTextDialogResult?>(StringTable.BE(), new AddSpacesToTextDialogContent(closure.ViewModel), closure.Subscribe, closure.Unsubscribe, new Size(340.0, 205.0), true, true, false, false);
            }

            return await new AddSpacesToTextDialog(closure.ViewModel).ShowDialog<AddSpacesToTextDialogResult?>(DialogOwner);
        }

        public async Task<bool> ShowAdjoiningParcelDialogAsync(AdjoiningParcelDialogViewModel viewModel)
        {
            AdjoiningParcelBinding binding = new();
            binding.Dialog = viewModel;
            if (IsMobileEnvironment())
            {
                return await ShowControlDialog<bool>(StringTable.BS(), new AdjoiningParcelPanel(binding.Dialog), binding.Subscribe, binding.Unsubscribe, new Size(820.0, 600.0), true, true, false, false);
            }

            return await new AdjoiningParcelDialog(binding.Dialog).ShowDialog<bool>(DialogOwner);
        }

        public async Task<AdjoiningParcelInfoDialogResult?> ShowAdjoiningParcelInfoDialogAsync(AdjoiningParcelInfoDialogViewModel viewModel)
        {
            AdjoiningParcelInfoBinding binding = new();
            binding.View = this;
            binding.Dialog = viewModel;
            if (IsMobileEnvironment())
            {
                // The view model's two delegates are temporarily replaced by the flow's wrappers,
                // and the originals are kept in SelectionProvider and ConfirmAction.
                AdjoiningParcelSelectionFlow flow = new();
                flow.InfoBinding = binding;
                // The originals must be captured before the overwrite further down. If they were
                // not, the saved values would be the wrappers themselves.
                flow.SelectionProvider = flow.InfoBinding.Dialog.SelectPolygonFromDrawingAsync;
                flow.ConfirmAction = flow.InfoBinding.Dialog.RunSegmentLabelerAsync;
                // The in-view panel uses false here, while the desktop window below sets true.
                flow.InfoBinding.Dialog.CloseForDrawingActions = false;
                flow.InfoBinding.Dialog.SelectPolygonFromDrawingAsync = flow.RunSelectionAsync;
                flow.InfoBinding.Dialog.RunSegmentLabelerAsync = flow.ShowAdjoiningLinesAsync;
                AdjoiningParcelInfoPanel panel = new AdjoiningParcelInfoPanel(flow.InfoBinding.Dialog);
                try
                {
                    return await ShowControlDialog<AdjoiningParcelInfoDialogResult?>(StringTable.CZ(), panel, flow.InfoBinding.Subscribe, flow.InfoBinding.Unsubscribe, new Size(517.0, 540.0), true, true, false, false);
                }
                finally
                {
                    // The finally block puts the original delegates back even if the dialog
                    // throws, so the view model is not left bound to this flow.
                    flow.InfoBinding.Dialog.SelectPolygonFromDrawingAsync = flow.SelectionProvider;
                    flow.InfoBinding.Dialog.RunSegmentLabelerAsync = flow.ConfirmAction;
                }
            }

            binding.Dialog.CloseForDrawingActions = true;
            return await new AdjoiningParcelInfoDialog(binding.Dialog).ShowDialog<AdjoiningParcelInfoDialogResult?>(DialogOwner);
        }

        public async Task<bool> ShowAdjoiningParcelLinesDialogAsync(AdjoiningParcelLinesDialogViewModel viewModel)
        {
            AdjoiningParcelLinesBinding binding = new();
            binding.Dialog = viewModel;
            if (IsMobileEnvironment())
            {
                // Unlike the other control dialogs, this one passes no size and all four flags as
                // false.
                return await ShowControlDialog<bool>(StringTable.dPH(), new AdjoiningParcelLinesPanel(binding.Dialog), binding.Subscribe, binding.Unsubscribe, null, false, false, false, false);
            }

            return await new AdjoiningParcelLinesDialog(binding.Dialog).ShowDialog<bool>(DialogOwner);
        }

        public async Task<bool> ShowAlignParcelToMonumentsDialogAsync(AlignParcelToMonumentsDialogViewModel viewModel)
        {
            AlignParcelClosure closure = new();
            closure.Dialog = viewModel;
            if (IsMobileEnvironment())
            {
                return await ShowControlDialog<bool>(StringTable.EB(), new AlignParcelToMonumentsDialogContent { DataContext = closure.Dialog }, closure.SubscribeClose, closure.UnsubscribeClose, new Size(420.0, 800.0), true, true, false, true);
            }

            // This window is opened with Show rather than ShowDialog. The awaited result therefore
            // comes from CompletionSource, which is created and wired to Closed before Show is
            // called.
            closure.DialogWindow = new AlignParcelToMonumentsDialog(closure.Dialog);
            closure.CompletionSource = new TaskCompletionSource<bool>();
            closure.DialogWindow.Closed += closure.OnDialogClosed;
            closure.DialogWindow.Show(DialogOwner);
            closure.DialogWindow.Activate();
            // The await ends only when CompletionSource is completed; OnDialogClosed is the
            // handler attached for that.
            return await closure.CompletionSource.Task;
        }

        private async Task<bool> ConfirmOverwriteAsync(string message, string title)
        {
            NullableBoolEventRelay relay = new();
            relay.Callback = null;
            // The first choice maps to false and the second to true, and relay.Raise forwards the
            // chosen value as the dialog result.
            Control content = BuildChoiceLayout<bool>(null, message, [
                (StringTable.GR(), false, false),
                (StringTable.dMD(), true, true)
            ], relay.Raise);
            bool? result = await ShowControlDialogWhenVisible<bool?>(title, content, relay.AddHandler, relay.RemoveHandler, new Size(440.0, 170.0), true, true, false, false);
            // If the dialog is dismissed without a choice the result is null, which counts as
            // false, so true comes back only when the second choice is picked.
            return result ?? false;
        }
    }
}
