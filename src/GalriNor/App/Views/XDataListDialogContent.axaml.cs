/*
 * Code-behind for a content control that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class XDataListDialogContent : UserControl
{
    public XDataListDialogContent()
    {
        InitializeComponent();
    }
}
