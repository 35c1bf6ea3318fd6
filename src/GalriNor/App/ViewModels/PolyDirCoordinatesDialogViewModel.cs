using System.Globalization;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Backs <c>PolyDirCoordinatesDialog.axaml</c> — accepts a
/// northing/easting pair the user typed and exposes a
/// <see cref="PolyDirCoordinatesDialogResult"/> on accept.
/// </summary>
public sealed class PolyDirCoordinatesDialogViewModel : ViewModelBase
{
    private string northing = string.Empty;
    private string easting = string.Empty;
    private string statusText = string.Empty;

    /// <summary>Initializes a new instance.</summary>
    public PolyDirCoordinatesDialogViewModel()
    {
        OkCommand     = new RelayCommand(_ => TryAccept());
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    /// <summary>Bound to a TextBox in the dialog.</summary>
    public string Northing
    {
        get => northing;
        set => SetProperty(ref northing, value);
    }

    /// <summary>Bound to a TextBox in the dialog.</summary>
    public string Easting
    {
        get => easting;
        set => SetProperty(ref easting, value);
    }

    /// <summary>Validation feedback row.</summary>
    public string StatusText
    {
        get => statusText;
        set => SetProperty(ref statusText, value);
    }

    /// <summary>Fires when the dialog should close.</summary>
    public event Action<PolyDirCoordinatesDialogResult?>? RequestClose;

    /// <summary>OK command.</summary>
    public ICommand OkCommand { get; }

    /// <summary>Cancel command.</summary>
    public ICommand CancelCommand { get; }

    private void TryAccept()
    {
        // Invariant culture means a comma decimal such as "1234,5" fails even on a comma-locale
        // machine; only '.' is accepted. Trim lets surrounding spaces pass.
        if (!double.TryParse(
                Northing.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double n))
        {
            // On failure the dialog stays open and only the status row changes; northing is
            // checked first, so with both fields bad only this message shows.
            StatusText = "Northing must be a number.";
            return;
        }

        if (!double.TryParse(
                Easting.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double e))
        {
            StatusText = "Easting must be a number.";
            return;
        }

        // The result is northing then easting; a null result is raised only by cancel, so callers
        // can treat null as dismissal.
        RequestClose?.Invoke(new PolyDirCoordinatesDialogResult(n, e));
    }
}
