/*
 * Dialog window that the view model closes by raising RequestClose with a bool.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class FieldNotesCoverDialog : Window
{
    public FieldNotesCoverDialog()
    {
        InitializeComponent();
    }
    public FieldNotesCoverDialog(FieldNotesCoverDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += Close;
        // Unsubscribing on close stops the view model from keeping the closed window referenced.
        Closed += (_, _) => vm.RequestClose -= Close;
    }
    private void Close(bool ok) => base.Close(ok);
}
