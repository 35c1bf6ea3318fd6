namespace GalriNor.App.Models.Survey;

/// <summary>
/// The location picked in the geographic location dialog: the names of each level, their codes
/// and the ids derived from them (see SurveyLocationCatalog.BuildSelection).
/// </summary>
public sealed class SurveyLocationSelection
{
    public string Region { get; set; } = string.Empty;

    public string Province { get; set; } = string.Empty;

    public string MunCity { get; set; } = string.Empty;

    public string Brgy { get; set; } = string.Empty;

    public string Island { get; set; } = string.Empty;

    public string BrgyCode { get; set; } = string.Empty;

    public string RegionCode { get; set; } = string.Empty;

    public string ProvCode { get; set; } = string.Empty;

    public string MunCityCode { get; set; } = string.Empty;

    public string RegionId { get; set; } = string.Empty;

    public string ProvinceId { get; set; } = string.Empty;

    public string MunicipalityId { get; set; } = string.Empty;

    public string UrbanCode { get; set; } = string.Empty;
}
