/*
 * Dialog content control whose constants give a default size of 760 by 500.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class TextStyleDialogContent : UserControl
{
    public const double DefaultWidth = 760;
    public const double DefaultHeight = 500;

    public TextStyleDialogContent()
    {
        InitializeComponent();
    }
}
