/*
 * Holds one traverse row as strings; only AzimuthAngle and Distance get fixed JSON names, while
 * the other properties follow the serializer's naming.
 */
using System.Text.Json.Serialization;

namespace App.LotAdjustment;

public sealed record TraverseRow(
    string LotNo,
    string Vertex,
    [property: JsonPropertyName("azimuthAngle")] string AzimuthAngle,
    [property: JsonPropertyName("distance")] string Distance,
    string PtNorthing,
    string PtEasting,
    string PtDesc,
    string StationNo,
    string TNorthing,
    string TEasting,
    string Tdesc);
