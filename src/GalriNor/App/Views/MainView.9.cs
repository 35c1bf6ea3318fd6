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
        /// Asks for print authority; resolves to true only when the user confirms, and a panel
        /// closed without a result counts as a refusal.
        /// </summary>
        private async Task<bool> ShowAuthorityToPrintDialog(AuthorityToPrintDialogViewModel viewModel)
        {
            // Unlike the other dialogs here, the choice between window and embedded panel follows
            // ShouldShowKeypad rather than IsMobileEnvironment.
            if (!ShouldShowKeypad())
            {
                var dialog = new AuthorityToPrintDialog(viewModel);
                return await dialog.ShowDialog<bool>(DialogOwner);
            }

            var panel = new AuthorityToPrintPanel(viewModel);
            // The handler lambdas subscribe the panel to the view model's RequestClose and
            // unsubscribe it again, so the view model signals when the panel should close.
            bool? result = await ShowControlDialogWhenVisible<bool>(ShellUiText.AutomationIds.AuthorityToPrintDialog, panel, handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, new Size(520, 276), true, true, false, false);
            // A null from the embedded panel means it closed without a result, so it is mapped to
            // false to match the window path.
            return result ?? false;
        }
        private async Task<bool> ShowBuildingPadDialogAsync(BuildingPadDialogViewModel viewModel)
        {
            if (!IsMobileEnvironment())
            {
                var dialog = new BuildingPadDialog(viewModel);
                return await dialog.ShowDialog<bool>(DialogOwner);
            }

            var panel = BuildPropertyPanel(ShellUiText.AutomationIds.BuildingPadDialog, viewModel);
            bool? result = await ShowEmbeddedDialogAsync<bool>(
                ShellUiText.AutomationIds.BuildingPadDialog,
                panel,
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                null,
                false,
                false,
                false,
                false);
            // As with print authority, a null result from the embedded panel is treated as a
            // cancelled pad edit.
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
            // The boundary encoder asks for the largest panel of these dialogs, 1268 by 662.
            return await ShowEmbeddedDialogAsync<BdryEncoderDialogResult>(ShellUiText.AutomationIds.BdryEncoderDialog, panel, handler => viewModel.RequestClose += handler, handler => viewModel.RequestClose -= handler, new Size(1268, 662), true, true, false, false);
        }
    }
}
