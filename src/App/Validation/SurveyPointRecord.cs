/*
 * Immutable survey-point row with every value held as a string. Only the azimuth and distance
 * properties carry explicit JSON names, azimuthAngle and distance.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace App.Validation
{
    public sealed record SurveyPointRecord(
        string LotNo,
        string Vertex,
        [property: JsonPropertyName("azimuthAngle")] string AzimuthAngle,
        [property: JsonPropertyName("distance")] string Distance,
        string PtNorthing,
        string PtEasting,
        string PtDesc,
        string TraverseNo,
        string TNorthing,
        string TEasting,
        string Tdesc
    );
}
