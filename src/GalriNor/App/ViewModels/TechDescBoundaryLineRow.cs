/*
 * Holds one editable row of boundary-line data for a grid, either blank or copied field by field
 * from a TechDescBoundaryLineRequest, and raises change notifications through SetProperty whenever
 * a value is edited. The text setters turn null into an empty string so bound cells never read
 * null, while the four coordinate values are doubles stored exactly as given.
 */
namespace GalriNor.App.ViewModels;

using GalriNor.App.Models.Survey;

/// <summary>
/// A single primary-boundary line row in the Technical Description Info grid.
/// </summary>
public sealed class TechDescBoundaryLineRow : ViewModelBase
{
    private string from = string.Empty;
    private string to = string.Empty;
    private string ns = string.Empty;
    private string degrees = string.Empty;
    private string minutes = string.Empty;
    private string ew = string.Empty;
    private string distance = string.Empty;
    private double fromY;
    private double fromX;
    private double toY;
    private double toX;
    private string adjoining = string.Empty;

    /// <summary>
    /// Leaves every text field empty and every coordinate at zero, for a row added in the grid
    /// rather than loaded from a request.
    /// </summary>
    public TechDescBoundaryLineRow()
    {
    }

    /// <summary>
    /// Writes the backing fields directly, so no change notifications fire while the row is built,
    /// and the request's strings are taken as they are, without the null-to-empty step the setters
    /// apply.
    /// </summary>
    public TechDescBoundaryLineRow(TechDescBoundaryLineRequest source)
    {
        from = source.From;
        to = source.To;
        ns = source.Ns;
        degrees = source.Degrees;
        minutes = source.Minutes;
        ew = source.Ew;
        distance = source.Distance;
        fromY = source.FromY;
        fromX = source.FromX;
        toY = source.ToY;
        toX = source.ToX;
        adjoining = source.Adjoining;
    }

    public string From
    {
        get => from;
        // Null becomes an empty string here, as in every other text setter of this row;
        // SetProperty then decides whether a change is raised.
        set => SetProperty(ref from, value ?? string.Empty);
    }

    public string To
    {
        get => to;
        set => SetProperty(ref to, value ?? string.Empty);
    }

    public string Ns
    {
        get => ns;
        set => SetProperty(ref ns, value ?? string.Empty);
    }

    public string Degrees
    {
        get => degrees;
        set => SetProperty(ref degrees, value ?? string.Empty);
    }

    public string Minutes
    {
        get => minutes;
        set => SetProperty(ref minutes, value ?? string.Empty);
    }

    public string Ew
    {
        get => ew;
        set => SetProperty(ref ew, value ?? string.Empty);
    }

    public string Distance
    {
        get => distance;
        set => SetProperty(ref distance, value ?? string.Empty);
    }

    public double FromY
    {
        get => fromY;
        set => SetProperty(ref fromY, value);
    }

    public double FromX
    {
        get => fromX;
        set => SetProperty(ref fromX, value);
    }

    public double ToY
    {
        get => toY;
        set => SetProperty(ref toY, value);
    }

    public double ToX
    {
        get => toX;
        set => SetProperty(ref toX, value);
    }

    public string Adjoining
    {
        get => adjoining;
        set => SetProperty(ref adjoining, value ?? string.Empty);
    }
}
