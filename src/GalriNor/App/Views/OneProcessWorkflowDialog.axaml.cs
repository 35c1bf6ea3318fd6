/*
 * Code-behind that links view events of the one-process workflow dialog to
 * OneProcessWorkflowDialogViewModel. Dropped files become local paths and are passed to AddFiles,
 * and the drag cursor shows Copy only while at least one path has a supported extension. A
 * right-click on a row of the title/technical-description grid selects that row, so the
 * context-menu insert and delete commands act on it; after each command the grid scrolls to the
 * selected row. The view model closes the window through RequestClose, and when the window closes
 * the workflow is saved and the handler is detached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GalriNor.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using WorkflowBearingRow = GalriNor.App.ViewModels.WorkflowBearingRow;
using Avalonia.Platform.Storage;

namespace GalriNor.App.Views;

public partial class OneProcessWorkflowDialog : Window
{
    public OneProcessWorkflowDialog()
    {
        InitializeComponent();
    }

    public OneProcessWorkflowDialog(OneProcessWorkflowDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += ViewModel_RequestClose;
        // Runs on every close, whether the view model requested it or the user closed the window,
        // so the workflow is always saved.
        Closed += delegate
        {
            viewModel.SaveWorkflow();
            viewModel.RequestClose -= ViewModel_RequestClose;
        };
    }

    private void ViewModel_RequestClose(bool? dialogResult)
    {
        Close(dialogResult);
    }

    private OneProcessWorkflowDialogViewModel? ViewModel => DataContext as OneProcessWorkflowDialogViewModel;

    private void MultiFileDropBorder_OnDragOver(object? sender, DragEventArgs e)
    {
        // Example: dragging one file that IsSupportedFileExtension rejects shows None, while
        // adding one accepted file to the drag switches the cursor to Copy.
        e.DragEffects = GetDroppedFilePaths(e).Any(OneProcessWorkflowDialogViewModel.IsSupportedFileExtension)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void MultiFileDropBorder_OnDrop(object? sender, DragEventArgs e)
    {
        if (ViewModel is null || !e.Data.Contains(DataFormats.Files))
        {
            return;
        }

        ViewModel.AddFiles(GetDroppedFilePaths(e), "");
        e.Handled = true;
    }

    private static IEnumerable<string> GetDroppedFilePaths(DragEventArgs e)
    {
        // Storage items with no usable local path, where TryGetLocalPath returns null or blank,
        // are skipped. A missing Files format or a null GetFiles result gives an empty sequence
        // instead of null.
        return e.Data.Contains(DataFormats.Files)
            ? e.Data.GetFiles()?
                .Select(storageItem => storageItem.TryGetLocalPath())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path!)
                ?? []
            : [];
    }

    private void TitleTechDescRow_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is null || sender is not Control control)
        {
            return;
        }

        var point = e.GetCurrentPoint(control);
        // Only a right-button press selects a row; for any other button the handler returns and
        // leaves the event to the grid.
        if (point.Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed)
        {
            return;
        }

        if (e.Source is not Control sourceControl)
        {
            return;
        }

        // The event source may be a cell or an inner element, so the containing DataGridRow is
        // looked up to reach its bound WorkflowBearingRow.
        var row = DataGridRow.GetRowContainingElement(sourceControl)?.DataContext as WorkflowBearingRow;
        if (row is not null)
        {
            ViewModel.SelectedTitleTechDescRow = row;
        }
    }

    private void TitleTechDescInsertAboveMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.InsertTitleTechDescRowAboveCommand.Execute(null);
        ScrollSelectedTitleTechDescRowIntoView();
    }

    private void TitleTechDescInsertBelowMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.InsertTitleTechDescRowBelowCommand.Execute(null);
        ScrollSelectedTitleTechDescRowIntoView();
    }

    private void TitleTechDescDeleteMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.DeleteTitleTechDescRowCommand.Execute(null);
        ScrollSelectedTitleTechDescRowIntoView();
    }

    /// <summary>
    /// Nothing scrolls when the command leaves no selected row.
    /// </summary>
    private void ScrollSelectedTitleTechDescRowIntoView()
    {
        var selectedRow = ViewModel?.SelectedTitleTechDescRow;
        if (selectedRow is not null)
        {
            TitleTechDescGrid.ScrollIntoView(selectedRow, null);
        }
    }
}
