/*
 * Keeps one segment bearing in two forms, quadrant text and a numeric azimuth, with a constructor
 * and Deconstruct in matching order. Values are stored as given, so the caller must keep the
 * azimuth consistent with the quadrant bearing.
 */
namespace GalriNor.App.Services.Survey;

/// <summary>
/// Holds the bearing of a segment as a quadrant bearing and an azimuth.
/// </summary>
public sealed record LdcBearingData
{
    /// <summary>
    /// Degrees and minutes stay text here, as they do in the boundary line data.
    /// </summary>
    public LdcBearingData(string NS, string Degrees, string Minutes, string EW, double Azimuth)
    {
        this.NS = NS;
        this.Degrees = Degrees;
        this.Minutes = Minutes;
        this.EW = EW;
        this.Azimuth = Azimuth;
    }

    public string NS { get; init; }

    public string Degrees { get; init; }

    public string Minutes { get; init; }

    public string EW { get; init; }

    public double Azimuth { get; init; }

    public void Deconstruct(out string NS, out string Degrees, out string Minutes, out string EW, out double Azimuth)
    {
        NS = this.NS;
        Degrees = this.Degrees;
        Minutes = this.Minutes;
        EW = this.EW;
        Azimuth = this.Azimuth;
    }
}
