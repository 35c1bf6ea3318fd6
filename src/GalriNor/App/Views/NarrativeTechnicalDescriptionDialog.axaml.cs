/*
 * Hosts the narrative technical description editor in a window: the view model becomes the data
 * context, and when it raises RequestClose the window closes and returns the nullable result to
 * whoever awaited the dialog.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class NarrativeTechnicalDescriptionDialog : Window
{
    public NarrativeTechnicalDescriptionDialog() : this(new NarrativeTechnicalDescriptionDialogViewModel(null))
    {
    }

    public NarrativeTechnicalDescriptionDialog(NarrativeTechnicalDescriptionDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(NarrativeTechnicalDescriptionDialogResult? result)
    {
        Close(result);
    }

}
