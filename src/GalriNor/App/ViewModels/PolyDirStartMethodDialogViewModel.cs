using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Backs <c>PolyDirStartMethodDialog.axaml</c> — a small modal choice that
/// surfaces when the operator enters PolyDir mode, offering "Pick from
/// map", "Enter coordinates" or a tie point. Cancel dismisses with
/// <c>null</c>, which the caller treats as cancel.
/// </summary>
public sealed class PolyDirStartMethodDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Pick starts selected so the dialog opens with a valid choice and OK works without touching a
    /// radio.
    /// </summary>
    private bool isPickSelected = true;
    private bool isCoordinatesSelected;
    private bool isTiePointSelected;

    /// <summary>Initializes a new instance.</summary>
    public PolyDirStartMethodDialogViewModel()
    {
        // SelectedMethod is read when OK runs, not when the dialog opens, so the radio state at
        // that moment decides the result.
        OkCommand     = new RelayCommand(_ => RequestClose?.Invoke(SelectedMethod));
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    /// <summary>Pick-on-map radio.</summary>
    public bool IsPickSelected
    {
        get => isPickSelected;
        set => SetProperty(ref isPickSelected, value);
    }

    /// <summary>Type-coordinates radio.</summary>
    public bool IsCoordinatesSelected
    {
        get => isCoordinatesSelected;
        set => SetProperty(ref isCoordinatesSelected, value);
    }

    /// <summary>Numeric tie-point radio.</summary>
    public bool IsTiePointSelected
    {
        get => isTiePointSelected;
        set => SetProperty(ref isTiePointSelected, value);
    }

    /// <summary>Chosen method derived from the three radios.</summary>
    public PolylineByDirectionStartMethod SelectedMethod
    {
        get
        {
            // The radios are read in a fixed order: coordinates wins over tie point, and pick is
            // the fallback when neither is set, including when all three are false.
            if (IsCoordinatesSelected) return PolylineByDirectionStartMethod.Coordinates;
            if (IsTiePointSelected)    return PolylineByDirectionStartMethod.TiePoint;
            return PolylineByDirectionStartMethod.PickPoint;
        }
    }

    /// <summary>Fires when the dialog should close. <c>null</c> = cancel.</summary>
    public event Action<PolylineByDirectionStartMethod?>? RequestClose;

    /// <summary>Bound to the OK button.</summary>
    public ICommand OkCommand { get; }

    /// <summary>Bound to the Cancel button.</summary>
    public ICommand CancelCommand { get; }
}
