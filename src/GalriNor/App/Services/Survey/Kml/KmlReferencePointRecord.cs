/*
 * Holds one reference point's name plus its northing, easting, latitude and longitude as text,
 * each bound to a same-named JSON property. A field missing from the JSON keeps its empty-string
 * default rather than becoming null.
 */
namespace GalriNor.App.Services.Survey.Kml;

using System.Text.Json.Serialization;

public sealed record KmlReferencePointRecord
{
    [JsonPropertyName("ReferenceName")]
    public string ReferenceName { get; init; } = string.Empty;
    [JsonPropertyName("Northing")]
    public string Northing { get; init; } = string.Empty;
    [JsonPropertyName("Easting")]
    public string Easting { get; init; } = string.Empty;
    [JsonPropertyName("Latitude")]
    public string Latitude { get; init; } = string.Empty;
    [JsonPropertyName("Longitude")]
    public string Longitude { get; init; } = string.Empty;
}
