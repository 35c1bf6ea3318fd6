namespace GalriNor.App.Models.Survey;

/// <summary>
/// A tie point chosen for a survey: the survey and monument it belongs to, its grid and
/// geographic coordinates, where it lies and the bearing to it. Every value is kept as text, as
/// entered.
/// </summary>
public sealed class SurveyTiePointSelection
{
    private const string SurveyProjectNoKey = "surveyProjectNo";
    private const string MonumentNameKey = "monumentName";
    private const string NorthingKey = "northing";
    private const string EastingKey = "easting";
    private const string LatitudeKey = "latitude";
    private const string LongitudeKey = "longitude";
    private const string ProvinceKey = "province";
    private const string MunCityKey = "munCity";
    private const string ProjectionKey = "projection";
    private const string BearingKey = "bearing";

    public string SurveyProjectNo { get; set; } = string.Empty;
    public string MonumentName { get; set; } = string.Empty;
    public string Northing { get; set; } = string.Empty;
    public string Easting { get; set; } = string.Empty;
    public string Latitude { get; set; } = string.Empty;
    public string Longitude { get; set; } = string.Empty;
    public string Province { get; set; } = string.Empty;
    public string MunCity { get; set; } = string.Empty;
    public string Projection { get; set; } = string.Empty;
    public string Bearing { get; set; } = string.Empty;

    /// <summary>
    /// How the tie point is named in the dialogs: the monument, then its municipality or city and
    /// province, comma-separated, leaving out blank parts. Derived, so it is not stored.
    /// </summary>
    public string Description => string.Join(", ",
        new[] { MonumentName, MunCity, Province }.Where(static part => !string.IsNullOrWhiteSpace(part)).Select(static part => part.Trim()));

    public SurveyTiePointSelection Clone() => (SurveyTiePointSelection)MemberwiseClone();

    /// <summary>
    /// The values as stored in the drawing's tie-point sidecar; FromValues reads them back.
    /// </summary>
    public Dictionary<string, string> ToDictionary() => new(StringComparer.OrdinalIgnoreCase)
    {
        [SurveyProjectNoKey] = SurveyProjectNo,
        [MonumentNameKey] = MonumentName,
        [NorthingKey] = Northing,
        [EastingKey] = Easting,
        [LatitudeKey] = Latitude,
        [LongitudeKey] = Longitude,
        [ProvinceKey] = Province,
        [MunCityKey] = MunCity,
        [ProjectionKey] = Projection,
        [BearingKey] = Bearing
    };

    /// <summary>
    /// Missing keys give empty values.
    /// </summary>
    public static SurveyTiePointSelection FromValues(IReadOnlyDictionary<string, string>? values)
    {
        string Read(string key) => values is not null && values.TryGetValue(key, out var value) ? value ?? string.Empty : string.Empty;

        return new SurveyTiePointSelection
        {
            SurveyProjectNo = Read(SurveyProjectNoKey),
            MonumentName = Read(MonumentNameKey),
            Northing = Read(NorthingKey),
            Easting = Read(EastingKey),
            Latitude = Read(LatitudeKey),
            Longitude = Read(LongitudeKey),
            Province = Read(ProvinceKey),
            MunCity = Read(MunCityKey),
            Projection = Read(ProjectionKey),
            Bearing = Read(BearingKey)
        };
    }

    public static SurveyTiePointSelection A(IReadOnlyDictionary<string, string>? values) => FromValues(values);

    public Dictionary<string, string> ToValues() => ToDictionary();

    public Dictionary<string, string> a() => ToDictionary();
}
