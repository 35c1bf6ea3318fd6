// Callers name this row type AdjoiningParcel, the same as its label property, which a class of
// that name could not carry; the alias gives them the type under the name they use.
global using AdjoiningParcel = Workflows.AdjoiningParcelDefinition;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Workflows;

/// <summary>
/// One edge of a mother lot: its from and to vertex numbers and the label of the parcel beyond it.
/// Edits raise PropertyChanged so a grid bound to the row shows them.
/// </summary>
public sealed class AdjoiningParcelDefinition : INotifyPropertyChanged
{
    private string _from = string.Empty;
    private string _to = string.Empty;
    private string _adjoiningParcel = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string From
    {
        get => _from;
        set => SetField(ref _from, value);
    }

    public string To
    {
        get => _to;
        set => SetField(ref _to, value);
    }

    public string AdjoiningParcel
    {
        get => _adjoiningParcel;
        set => SetField(ref _adjoiningParcel, value);
    }

    private void SetField(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
