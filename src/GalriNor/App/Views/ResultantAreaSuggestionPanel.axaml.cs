/*
 * UserControl whose markup is loaded by InitializeComponent; the second constructor sets the given
 * ResultantAreaSuggestionDialogViewModel as the DataContext for that markup's bindings.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ResultantAreaSuggestionPanel : UserControl
{
    public ResultantAreaSuggestionPanel()
    {
        InitializeComponent();
    }

    public ResultantAreaSuggestionPanel(ResultantAreaSuggestionDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
