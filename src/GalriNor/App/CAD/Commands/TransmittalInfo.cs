using GalriNor.App.CAD.Entities;

namespace TiePoints;

/// <summary>
/// The transmittal sheet loaded from its support drawing: the sheet block, the block definitions
/// its entities refer to, and the loader's summary line.
/// </summary>
public sealed record TransmittalInfo(
    ScBlockDefinition Definition,
    IReadOnlyList<ScBlockDefinition> ReferencedBlockDefinitions,
    string Summary);
