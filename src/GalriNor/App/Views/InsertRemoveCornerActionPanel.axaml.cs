using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Embeddable panel for Insert/Remove corner actions — no Window, no ShowDialog().
/// </summary>
public partial class InsertRemoveCornerActionPanel : UserControl
{
    public InsertRemoveCornerActionPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Binds the same view model as the dialog, but nothing closes on RequestClose.
    /// </summary>
    public InsertRemoveCornerActionPanel(InsertRemoveCornerActionDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
