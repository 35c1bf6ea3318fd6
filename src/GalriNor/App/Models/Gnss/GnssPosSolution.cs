/*
 * Holds a position solution's source path and its epochs.
 */
using System.Text.Json.Serialization;

namespace GalriNor.App.Models.Gnss;

public sealed class GnssPosSolution
{
    public string SourcePath { get; set; } = string.Empty;

    public List<GnssEpochSolution> Epochs { get; set; } = [];

    /// <summary>
    /// LastEpoch is computed, null when empty, and left out of JSON.
    /// </summary>
    [JsonIgnore]
    public GnssEpochSolution? LastEpoch
        => Epochs.Count == 0 ? null : Epochs[^1];
}
