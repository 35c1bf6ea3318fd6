using GalriNor.App.CAD.Entities;

namespace TiePoints;

/// <summary>
/// Attribute references built for the transmittal block, and the sidecar keys that had no value.
/// </summary>
public sealed record TransmittalAttributeBuildResult(
    IReadOnlyList<ScBlockAttributeReference> Attributes,
    IReadOnlyList<string> MissingFields);
