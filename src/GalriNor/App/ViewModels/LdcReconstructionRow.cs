/*
 * Holds one grid row as ten bindable fields: From and To labels, Northing, Easting, Ns, Degrees,
 * Minutes, Ew, Distance and Fixed. Each change is announced through the base class setter so the
 * dialog can react to edits.
 */
namespace GalriNor.App.ViewModels;

/// <summary>
/// One traverse line row in the LDC / Reconstruction grid.
/// </summary>
public sealed class LdcReconstructionRow : ViewModelBase
{
    /// <summary>
    /// Text fields start empty and each string setter turns null into an empty string, so snapshots
    /// copied from a row never carry null text.
    /// </summary>
    private string _from = string.Empty;
    private string _to = string.Empty;
    private string _northing = string.Empty;
    private string _easting = string.Empty;
    private string _ns = string.Empty;
    private string _degrees = string.Empty;
    private string _minutes = string.Empty;
    private string _ew = string.Empty;
    private string _distance = string.Empty;
    private bool _fixed;

    public string From
    {
        get => _from;
        set => SetProperty(ref _from, value ?? string.Empty);
    }

    public string To
    {
        get => _to;
        set => SetProperty(ref _to, value ?? string.Empty);
    }

    /// <summary>
    /// In row 0 the dialog overwrites these two from its tie-point fields, and a change to either
    /// in any row starts row normalization there.
    /// </summary>
    public string Northing
    {
        get => _northing;
        set => SetProperty(ref _northing, value ?? string.Empty);
    }

    public string Easting
    {
        get => _easting;
        set => SetProperty(ref _easting, value ?? string.Empty);
    }

    public string Ns
    {
        get => _ns;
        set => SetProperty(ref _ns, value ?? string.Empty);
    }

    public string Degrees
    {
        get => _degrees;
        set => SetProperty(ref _degrees, value ?? string.Empty);
    }

    public string Minutes
    {
        get => _minutes;
        set => SetProperty(ref _minutes, value ?? string.Empty);
    }

    public string Ew
    {
        get => _ew;
        set => SetProperty(ref _ew, value ?? string.Empty);
    }

    public string Distance
    {
        get => _distance;
        set => SetProperty(ref _distance, value ?? string.Empty);
    }

    /// <summary>
    /// The only non-text field; snapshots and calculated rows copy it along with the rest.
    /// </summary>
    public bool Fixed
    {
        get => _fixed;
        set => SetProperty(ref _fixed, value);
    }
}
