/*
 * Opens seven dialogs (authority to print, callout label, center parcel label, text width factor,
 * building pad, BdryEncoder and block selection mode), each by one of two routes chosen per call.
 * When the environment check is false, a standalone dialog window is shown modally over
 * DialogOwner and its typed result is awaited. Otherwise the same view model is hosted in a panel
 * and passed to a shared in-view helper. That helper gets add and remove delegates for the view
 * model's RequestClose event, so it can wait for the close request and then detach. Both routes
 * hand the caller the same result type.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class MainView
    {
        /// <summary>
        /// The route here follows ShouldShowKeypad, not IsMobileEnvironment as in every other
        /// method below, so a change to the mobile check leaves this dialog's route untouched.
        /// </summary>
        private async Task<bool> ShowAuthorityToPrintDialog(AuthorityToPrintDialogViewModel viewModel)
        {
            if (!ShouldShowKeypad())
            {
                var dialog = new AuthorityToPrintDialog(viewModel);
                return await dialog.ShowDialog<bool>(DialogOwner);
            }

            var panel = new AuthorityToPrintPanel(viewModel);
            // This is the only call to the WhenVisible variant of the panel helper; the fixed 520
            // by 276 size and the four flags are passed through as given.
            bool? result = await ShowControlDialogWhenVisible<bool>(ShellUiText.AutomationIds.AuthorityToPrintDialog, panel, handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, new Size(520, 276), true, true, false, false);
            // A null from the panel helper becomes false, so callers get the same non-nullable
            // bool that the window route returns.
            return result ?? false;
        }
        private async Task<CalloutLabelDialogResult?> ShowCalloutLabelDialog(CalloutLabelDialogViewModel viewModel)
        {
            if (!IsMobileEnvironment())
            {
                var dialog = new CalloutLabelDialog(viewModel);
                // Avalonia's ShowDialog yields null for this nullable result when the window
                // closes without one, so callers must handle null on this route as well as the
                // panel route.
                return await dialog.ShowDialog<CalloutLabelDialogResult?>(DialogOwner);
            }

            var panel = new CalloutLabelContent { DataContext = viewModel };
            // Unlike the bool dialogs, the nullable result is returned unchanged, so null reaches
            // the caller from either route.
            return await ShowControlDialog<CalloutLabelDialogResult>(ShellUiText.AutomationIds.CalloutLabelDialog, panel, handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, new Size(540, 458), true, true, false, false);
        }
        private async Task<CenterParcelLabelDialogResult?> ShowCenterParcelLabelDialog(CenterParcelLabelDialogViewModel viewModel)
        {
            if (!IsMobileEnvironment())
            {
                var dialog = new CenterParcelLabelDialog(viewModel);
                return await dialog.ShowDialog<CenterParcelLabelDialogResult?>(DialogOwner);
            }

            // The panel comes from the generic BuildPropertyPanel instead of a dedicated control,
            // and null is passed for the size with all four flags false, unlike the fixed-size
            // panels.
            return await ShowControlDialog<CenterParcelLabelDialogResult>(ShellUiText.AutomationIds.CenterParcelLabelDialog, BuildPropertyPanel(ShellUiText.AutomationIds.CenterParcelLabelDialog, viewModel), handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, null, false, false, false, false);
        }
        private async Task<ChangeTextWidthFactorDialogResult?> ShowChangeTextWidthFactorDialog(ChangeTextWidthFactorDialogViewModel viewModel)
        {
            if (!IsMobileEnvironment())
            {
                var dialog = new ChangeTextWidthFactorDialog(viewModel);
                return await dialog.ShowDialog<ChangeTextWidthFactorDialogResult?>(DialogOwner);
            }

            var panel = new ChangeTextWidthFactorDialogContent(viewModel);
            return await ShowControlDialog<ChangeTextWidthFactorDialogResult>(ShellUiText.AutomationIds.ChangeTextWidthFactorDialog, panel, handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, new Size(560, 318), true, true, false, false);
        }
        private async Task<bool> ShowBuildingPadDialogAsync(BuildingPadDialogViewModel viewModel)
        {
            if (!IsMobileEnvironment())
            {
                var dialog = new BuildingPadDialog(viewModel);
                return await dialog.ShowDialog<bool>(DialogOwner);
            }

            // Like the center parcel label dialog, this uses BuildPropertyPanel with a null size
            // and all flags false.
            var panel = BuildPropertyPanel(ShellUiText.AutomationIds.BuildingPadDialog, viewModel);
            bool? result = await ShowControlDialog<bool>(
                ShellUiText.AutomationIds.BuildingPadDialog,
                panel,
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                null,
                false,
                false,
                false,
                false);
            // As in the authority-to-print dialog, a null result is folded to false.
            return result ?? false;
        }
        private async Task<BdryEncoderDialogResult?> ShowBdryEncoderDialogAsync(BdryEncoderDialogViewModel viewModel)
        {
            if (!IsMobileEnvironment())
            {
                var dialog = new BdryEncoderDialog(viewModel);
                return await dialog.ShowDialog<BdryEncoderDialogResult?>(DialogOwner);
            }

            var panel = new BdryEncoderDialogContent(viewModel);
            // At 1268 by 662, this is the largest fixed panel size in the file.
            return await ShowControlDialog<BdryEncoderDialogResult>(ShellUiText.AutomationIds.BdryEncoderDialog, panel, handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, new Size(1268, 662), true, true, false, false);
        }
        private async Task<BlockSelectionModeDialogResult?> ShowBlockSelectionModeDialog(BlockSelectionModeDialogViewModel viewModel)
        {
            if (!IsMobileEnvironment())
            {
                var dialog = new BlockSelectionModeDialog(viewModel);
                return await dialog.ShowDialog<BlockSelectionModeDialogResult?>(DialogOwner);
            }

            var panel = new BlockSelectionModePanel(viewModel);
            // At 336 by 226, this is the smallest fixed panel size here; the nullable result
            // passes straight back to the caller.
            return await ShowControlDialog<BlockSelectionModeDialogResult>(ShellUiText.AutomationIds.BlockSelectionModeDialog, panel, handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, new Size(336, 226), true, true, false, false);
        }
    }
}
