/*
 * UserControl whose markup is loaded by InitializeComponent; the second constructor sets the given
 * ResultantLotSuggestionDialogViewModel as the DataContext for that markup's bindings.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ResultantLotSuggestionPanel : UserControl
{
    public ResultantLotSuggestionPanel()
    {
        InitializeComponent();
    }

    public ResultantLotSuggestionPanel(ResultantLotSuggestionDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
