/*
 * Represents one editable line of the boundary table. Each setter goes through `SetAndNotify`,
 * which turns null into empty. On a real change it raises notifications for the field and for
 * `HasAnyData`, then calls the owner's callback. `LoadSnapshot` writes the backing fields
 * directly, so loading never calls the callback. `IsCoordinateMode` selects which group of cells
 * is read-only.
 */
using System;
using System.Runtime.CompilerServices;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.ViewModels;

public sealed class BdryEncoderRow : ViewModelBase
{
    /// <summary>
    /// The owner's callback, called once for each actual field change made through a setter.
    /// </summary>
    private readonly Action<BdryEncoderRow> _onDataChanged;
    private string _from = string.Empty;
    private string _to = string.Empty;
    private string _northing = string.Empty;
    private string _easting = string.Empty;
    private string _ns = string.Empty;
    private string _degrees = string.Empty;
    private string _minutes = string.Empty;
    private string _ew = string.Empty;
    private string _distance = string.Empty;
    private bool _isCoordinateMode = true;

    public BdryEncoderRow(Action<BdryEncoderRow> onDataChanged)
    {
        _onDataChanged = onDataChanged;
    }

    public string From
    {
        get => _from;
        set => SetAndNotify(ref _from, value);
    }

    public string To
    {
        get => _to;
        set => SetAndNotify(ref _to, value);
    }

    public string Northing
    {
        get => _northing;
        set => SetAndNotify(ref _northing, value);
    }

    public string Easting
    {
        get => _easting;
        set => SetAndNotify(ref _easting, value);
    }

    public string Ns
    {
        get => _ns;
        // `Ns` and `Ew` are trimmed and upper-cased before comparison. For example, " n" is stored
        // as "N", and typing "n" over "N" raises no change.
        set => SetAndNotify(ref _ns, value?.Trim().ToUpperInvariant());
    }

    public string Degrees
    {
        get => _degrees;
        set => SetAndNotify(ref _degrees, value);
    }

    public string Minutes
    {
        get => _minutes;
        set => SetAndNotify(ref _minutes, value);
    }

    public string Ew
    {
        get => _ew;
        set => SetAndNotify(ref _ew, value?.Trim().ToUpperInvariant());
    }

    public string Distance
    {
        get => _distance;
        set => SetAndNotify(ref _distance, value);
    }

    public bool IsCoordinateMode
    {
        get => _isCoordinateMode;
        set
        {
            // The two read-only flags are derived from the mode, so their notifications are raised
            // only when the mode really changes.
            if (SetProperty(ref _isCoordinateMode, value))
            {
                OnPropertyChanged(nameof(IsCoordinateCellReadOnly));
                OnPropertyChanged(nameof(IsTechDescCellReadOnly));
            }
        }
    }

    public bool IsCoordinateCellReadOnly => !IsCoordinateMode;

    public bool IsTechDescCellReadOnly => IsCoordinateMode;

    /// <summary>
    /// `From` and `To` are not checked here, so a row holding only station names counts as empty.
    /// </summary>
    public bool HasAnyData
        => !string.IsNullOrWhiteSpace(Northing)
           || !string.IsNullOrWhiteSpace(Easting)
           || !string.IsNullOrWhiteSpace(Ns)
           || !string.IsNullOrWhiteSpace(Degrees)
           || !string.IsNullOrWhiteSpace(Minutes)
           || !string.IsNullOrWhiteSpace(Ew)
           || !string.IsNullOrWhiteSpace(Distance);

    public bool HasCoordinateData
        => !string.IsNullOrWhiteSpace(Northing) && !string.IsNullOrWhiteSpace(Easting);

    public bool HasTechnicalDescriptionData
        => !string.IsNullOrWhiteSpace(Ns)
           && !string.IsNullOrWhiteSpace(Degrees)
           && !string.IsNullOrWhiteSpace(Minutes)
           && !string.IsNullOrWhiteSpace(Ew)
           && !string.IsNullOrWhiteSpace(Distance);

    public BdryEncoderRowSnapshot ToSnapshot()
    {
        return new BdryEncoderRowSnapshot(From, To, Northing, Easting, Ns, Degrees, Minutes, Ew, Distance);
    }

    /// <summary>
    /// All nine fields are overwritten without comparison, and null becomes empty. Every
    /// notification is raised, but the owner's callback is not called, so loading never starts a
    /// recalculation.
    /// </summary>
    public void LoadSnapshot(BdryEncoderRowSnapshot snapshot)
    {
        _from = snapshot.From ?? string.Empty;
        _to = snapshot.To ?? string.Empty;
        _northing = snapshot.Northing ?? string.Empty;
        _easting = snapshot.Easting ?? string.Empty;
        _ns = snapshot.Ns ?? string.Empty;
        _degrees = snapshot.Degrees ?? string.Empty;
        _minutes = snapshot.Minutes ?? string.Empty;
        _ew = snapshot.Ew ?? string.Empty;
        _distance = snapshot.Distance ?? string.Empty;

        OnPropertyChanged(nameof(From));
        OnPropertyChanged(nameof(To));
        OnPropertyChanged(nameof(Northing));
        OnPropertyChanged(nameof(Easting));
        OnPropertyChanged(nameof(Ns));
        OnPropertyChanged(nameof(Degrees));
        OnPropertyChanged(nameof(Minutes));
        OnPropertyChanged(nameof(Ew));
        OnPropertyChanged(nameof(Distance));
        OnPropertyChanged(nameof(HasAnyData));
    }

    /// <summary>
    /// Notifies and calls back only when `SetProperty` reports a change.
    /// </summary>
    private void SetAndNotify(ref string field, string? value, [CallerMemberName] string? propertyName = null)
    {
        if (SetProperty(ref field, value ?? string.Empty, propertyName))
        {
            OnPropertyChanged(nameof(HasAnyData));
            _onDataChanged(this);
        }
    }
}
