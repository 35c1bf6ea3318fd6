/*
 * Dialog for editing a DarSignatoryRecord: Save hands back the edited object and Cancel hands back
 * null, either to a RequestClose subscriber or as the window's dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class DarSignatoryDialog : Window
{
    private readonly DarSignatoryRecord _editable;

    public event Action<DarSignatoryRecord?>? RequestClose;

    public DarSignatoryDialog()
        : this(new DarSignatoryRecord())
    {
    }

    public DarSignatoryDialog(DarSignatoryRecord record)
    {
        InitializeComponent();
        // Bindings edit the object returned by Clone() rather than the caller's record, and that
        // object is what Save returns.
        _editable = record.Clone();
        DataContext = _editable;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        Close(_editable);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void Close(DarSignatoryRecord? record)
    {
        // With a subscriber attached, the result goes only to it and this method does not close
        // the window; without one, base.Close makes the record the dialog result.
        if (RequestClose != null)
        {
            RequestClose.Invoke(record);
            return;
        }

        base.Close(record);
    }
}
