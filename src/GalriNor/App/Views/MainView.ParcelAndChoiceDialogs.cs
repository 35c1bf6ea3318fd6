/*
 * Opens the parcel, orthophoto, partition, CSV, workflow and option-choice dialogs for MainView.
 * Most of them pick a form by platform: a modal window shown over DialogOwner, or a panel hosted
 * inside the view through ShowControlDialog, ShowControlDialogWhenVisible or
 * ShowWindowContentDialogSized. For hosted panels the host passes a close function to a first
 * callback, which wires it to the view model's RequestClose or a local field, and the second
 * callback unwires it. The partition dialog gives its view model a calculator-opening delegate
 * only while it is open and clears it in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Localization;
using GalriNor.App;
using GalriNor.App.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.ViewModels;
using Window = Avalonia.Controls.Window;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private async Task<bool> ShowParcelDatabaseDialogAsync(ParcelDatabaseDialogViewModel info_metadata)
    {
        if (!IsMobileEnvironment())
        {
            return await new ParcelDatabaseDialog(info_metadata).ShowDialog<bool>(DialogOwner);
        }
        ParcelDatabasePanel databasePanel = new(){DataContext= info_metadata ,};
        // Both callbacks are empty, so nothing on the view model is wired to the host's close
        // function and closing is left to the host.
        return await ShowControlDialogWhenVisible<bool>(StringTable.awe(), databasePanel, (_) => { }, (_) => { }, new Avalonia.Size(772, 546), true, true, false, false);
    }

    private async Task<bool> ShowOrthophotoImportDialog(OrthophotoImportDialogViewModel info_metadata)
    {
        // This method checks ShouldShowKeypad rather than IsMobileEnvironment, so the orthophoto
        // import can take a different form from the other dialogs here.
        if (!ShouldShowKeypad())
        {
            return await new OrthophotoImportDialog(info_metadata).ShowDialog<bool>(DialogOwner);
        }

        OrthophotoImportPanel importPanel = new(info_metadata);
        // The handler is kept outside both callbacks so that the unsubscribe removes the very
        // delegate instance that was added; a newly built lambda would not match and the removal
        // would do nothing.
        Action<bool>? closeHandler = null;
        return await ShowControlDialogWhenVisible<bool>(StringTable.avY(), importPanel, (_) =>
        {
            // The view model can close the embedded panel itself through RequestClose, which
            // always reports false; the second callback removes it so a stale close action is not
            // left behind.
            closeHandler = _ignored => _(false);
            info_metadata.RequestClose += closeHandler;
        }, (_) =>
        {
            info_metadata.RequestClose -= closeHandler;
        }, new Avalonia.Size(1036, 632), true, true, false, false);
    }

    /// <summary>
    /// The parcel calculator opened from the partition dialog: an in-view panel on mobile, a modal
    /// window elsewhere. Null means the calculator was closed without a result.
    /// </summary>
    private async Task<ParcelCalculatorResult?> ShowParcelCalculatorDialogAsync(ParcelCalculatorDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            ParcelCalculatorPanel panel = new() { DataContext = viewModel };
            // RequestClose receives the host's close function directly, so whatever result the
            // view model raises becomes the awaited result. The null size leaves sizing to the
            // host.
            return await ShowControlDialogWhenVisible<ParcelCalculatorResult?>(nameof(ParcelCalculatorDialog), panel,
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                null, true, true, false, false);
        }

        return await new ParcelCalculatorDialog(viewModel).ShowDialog<ParcelCalculatorResult?>(DialogOwner);
    }

    private async Task<bool?> ShowOneProcessWorkflowDialogAsync(OneProcessWorkflowDialogViewModel executionViewModel)
    {
        OneProcessWorkflowDialog dialog = new(executionViewModel);
        // No mobile branch here: the workflow is always a window, and the Opened hook is attached
        // before ShowDialog so it is in place when the window opens.
        AttachOpenedHandler(dialog);
        return await dialog.ShowDialog<bool?>(DialogOwner);
    }

    private async Task<string?> ShowChoiceDialogCoreAsync(string dialogTitle, IEnumerable<string> options, string? selectedValue, Window? ownerWindow, bool showList)
    {
        // On desktop, ownerWindow overrides DialogOwner when given; on mobile it is not used.
        if (!IsMobileEnvironment())
        {
            OptionSelectorDialog dialog = new()
            {
                DialogTitle = dialogTitle,
                Options = options,
                SelectedValue = selectedValue,
            };
            return await dialog.ShowDialog<string?>(ownerWindow ?? DialogOwner);
        }

        // Stays null until the host supplies its close function and is reset to null when the host
        // unwires, so taps and clicks outside that span do nothing because of the null-conditional
        // Invoke.
        Action<string?>? closeDialog = null;
        ListBox optionList = new()
        {
            ItemsSource = options,
            SelectedItem = selectedValue,
        };
        Button okButton = CreateDialogButton(StringTable.GR(), false, 90d);
        Button cancelButton = CreateDialogButton(StringTable.Gr(), true, 90d);
        // A double tap and OK both return the selected item as a string, which is null when
        // nothing is selected or the item is not a string; Cancel always returns null.
        optionList.DoubleTapped += (_, __) => closeDialog?.Invoke(optionList.SelectedItem as string);
        okButton.Click += (_, __) => closeDialog?.Invoke(optionList.SelectedItem as string);
        cancelButton.Click += (_, __) => closeDialog?.Invoke(null);

        // The list takes the star row and fills the space, and the button row sizes to its content
        // beneath it.
        Grid content = new()
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12
        };
        content.Children.Add(optionList);
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            [Grid.RowProperty] = 1,
            Children = { okButton, cancelButton }
        });

        // showList chooses the host that waits until the view is visible; otherwise the dialog is
        // shown through ShowControlDialog with an extra trailing flag.
        if (showList)
        {
            return await ShowControlDialogWhenVisible<string?>(dialogTitle, content, (closeFn) =>
            {
                closeDialog = closeFn;
            }, (restoreFn) =>
            {
                closeDialog = null;
            }, null, false, false, false);
        }

        return await ShowControlDialog<string?>(dialogTitle, content, (closeFn) =>
        {
            closeDialog = closeFn;
        }, (restoreFn) =>
        {
            closeDialog = null;
        }, null, false, false, false, false);
    }

    private async Task<TResult> ShowModalDialogAsync<TResult>(
        Window contentWindow,
        Window? ownerOverride = null)
    {
        Window dialogOwner = ownerOverride ?? DialogOwner;
        contentWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        contentWindow.ShowActivated = true;
        // The owner's Topmost setting is copied so that a topmost owner does not hide its own
        // dialog.
        contentWindow.Topmost = dialogOwner.Topmost;
        AttachOpenedHandler(contentWindow);
        contentWindow.Opened += (_, __) =>
        {
            contentWindow.Activate();
            contentWindow.Focus();
        };

        try
        {
            return await contentWindow.ShowDialog<TResult>(dialogOwner);
        }
        finally
        {
            // Runs even when ShowDialog throws. Posting at Background priority defers reactivating
            // the owner until queued higher-priority work has run, which returns focus to it after
            // the dialog closes.
            Dispatcher.UIThread.Post(dialogOwner.Activate, DispatcherPriority.Background);
        }
    }

    private async Task<PartitionDialogResult?> ShowPartitionDialog(PartitionDialogViewModel viewModelExtension)
    {
        if (IsMobileEnvironment())
        {
            PartitionPanel embeddedPanel = new()
            {
                DataContext = viewModelExtension
            };
            // The view model calls this delegate to open the calculator over the partition panel;
            // it simply forwards its argument to ShowParcelCalculatorDialogAsync.
            viewModelExtension.ShowParcelCalculatorAsync = async areaToMatchAcres =>
                await ShowParcelCalculatorDialogAsync(areaToMatchAcres);
            try
            {
                return await ShowControlDialog<PartitionDialogResult?>(
                    StringTable.aWz(),
                    embeddedPanel,
                    close => viewModelExtension.RequestClose += close,
                    close => viewModelExtension.RequestClose -= close,
                    GetPartitionDialogSize(viewModelExtension),
                    true,
                    true,
                    false,
                    false);
            }
            finally
            {
                // Cleared once the panel closes, on success or exception, so the view model no
                // longer holds a path back into this view.
                viewModelExtension.ShowParcelCalculatorAsync = null;
            }
        }

        PartitionDialog dialog = new(viewModelExtension);
        // The desktop path installs the same delegate after creating the window, and the finally
        // block clears it in the same way.
        viewModelExtension.ShowParcelCalculatorAsync = async areaToMatchAcres =>
            await ShowParcelCalculatorDialogAsync(areaToMatchAcres);
        try
        {
            return await dialog.ShowDialog<PartitionDialogResult?>(DialogOwner);
        }
        finally
        {
            viewModelExtension.ShowParcelCalculatorAsync = null;
        }
    }

    private async Task<ParcelCsvDialogResult?> ShowParcelCsvDialogAsync(ParcelCsvDialogViewModel info_metadata)
    {
        if (!IsMobileEnvironment())
        {
            ParcelCsvDialog csvDialog = new(info_metadata);
            return await csvDialog.ShowDialog<ParcelCsvDialogResult?>(DialogOwner);
        }

        // Only the hosted mobile form sets this flag; the desktop window leaves the view model's
        // value untouched.
        info_metadata.RequireExistingCsvFileForCreate = true;
        ParcelCsvDialog dialog = new()
        {
            DataContext = info_metadata,
        };
        // The window type is built with its parameterless constructor and its DataContext, then
        // shown as content in the host, with empty callbacks so no close event is wired.
        return await ShowWindowContentDialogSized<ParcelCsvDialogResult?>(StringTable.BJR(), dialog, (_) =>
        {
        }, (_) =>
        {
        }, true, true);
    }
}
