using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;

namespace GalriNor.App.Views;

public partial class TableClaimantDialogContent : UserControl
{
    public const double CompactWidth = 340;
    public const double ExpandedWidth = 420;

    public TableClaimantDialogContent()
    {
        InitializeComponent();
    }
}
