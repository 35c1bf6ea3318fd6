/*
 * Help window that loads its markup and, when given a help browser view model, binds to it as
 * DataContext.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CommandHelpWindow : Window
{
    public CommandHelpWindow()
    {
        InitializeComponent();
    }

    public CommandHelpWindow(CommandHelpBrowserViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
