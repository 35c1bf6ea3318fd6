using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// The tech-desc input form of TabularTechDescDialog, hosted as a panel inside the main view. The
/// form is taken from a dialog instance that is never shown, so both paths show the same form;
/// closing goes through the view model's RequestClose, which the host subscribes to.
/// </summary>
public sealed class TabularTechDescPanel : UserControl
{
    public TabularTechDescPanel(TabularTechDescDialogViewModel viewModel)
    {
        var formSource = new TabularTechDescDialog();
        var form = formSource.Content as Control;
        formSource.Content = null;
        Content = form;
        DataContext = viewModel;
    }
}
