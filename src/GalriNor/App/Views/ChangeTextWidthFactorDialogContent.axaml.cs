/*
 * User control that loads its markup and, when built with a width-factor view model, uses it as
 * its binding context.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ChangeTextWidthFactorDialogContent : UserControl
{
    public ChangeTextWidthFactorDialogContent()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The parameterless constructor leaves DataContext unset so a parent can supply it.
    /// </summary>
    public ChangeTextWidthFactorDialogContent(ChangeTextWidthFactorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
