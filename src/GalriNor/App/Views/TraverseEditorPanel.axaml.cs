using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TraverseEditorPanel : UserControl
{
    public TraverseEditorPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shares the dialog's view model so panel edits reach the same traverse.
    /// </summary>
    public TraverseEditorPanel(TraverseEditorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    /// <summary>
    /// A leg typed into the last row opens a blank row below it, so a traverse can have more legs
    /// than the rows it started with.
    /// </summary>
    private void OnLegTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (DataContext is not TraverseEditorDialogViewModel viewModel || (sender as Control)?.DataContext != viewModel.Rows.LastOrDefault())
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            var last = viewModel.Rows.LastOrDefault();
            if (last is not null && (!string.IsNullOrEmpty(last.Azimuth) || !string.IsNullOrEmpty(last.Distance)))
            {
                viewModel.Rows.Add(new TraverseEditorRowViewModel());
            }
        });
    }
}
