/*
 * Code-behind that only loads this control's Avalonia markup on construction.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class ClaimantLabelManualContent : UserControl
{
    public ClaimantLabelManualContent()
    {
        InitializeComponent();
    }
}
