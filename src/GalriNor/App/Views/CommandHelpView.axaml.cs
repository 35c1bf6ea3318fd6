/*
 * Code-behind for a user control that only loads its Avalonia markup.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CommandHelpView : UserControl
{
    public CommandHelpView()
    {
        InitializeComponent();
    }
}
