/*
 * Opens the report completion dialog modally over an owner window. The dialog gets a view model
 * built from the request and an action handler bound to that window.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CloudSyncDialogs;
using GalriNor.App.ViewModels;

namespace Alignment;

public sealed class ReportCompletionDialogLauncher
{
    public async Task ShowAsync(Window owner, ReportCompletionRequest report)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(report);

        var viewModel = new ReportCompletionDialogViewModel(
            report,
            new ReportActionHandler(owner));
        await new global::GalriNor.App.Views.ReportCompletionDialog(viewModel)
            .ShowDialog(owner);
    }
}
