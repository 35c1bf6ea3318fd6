/*
 * Window for the block/parcel labelling view model, closing with its result when asked and
 * dropping that subscription once closed.
 */
using Avalonia.Controls;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LabelBlockParcelDialog : Window
{
    public LabelBlockParcelDialog()
    {
        InitializeComponent();
    }

    public LabelBlockParcelDialog(LabelBlockParcelDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += Close;
        Closed += (_, _) => vm.RequestClose -= Close;
    }

    private void Close(LabelBlockParcelDialogResult result)
    {
        // The object cast calls Window.Close, not this overload.
        Close((object)result);
    }
}
