using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Parcel;

namespace Workflows;

/// <summary>
/// Temp lines joined end to start into one chain, with the description, mother lot and road width
/// of the line the chain started from.
/// </summary>
internal sealed record AutomaticTempLineGroup(
    List<AutomaticTempLineData> TempLines,
    string Description,
    string MotherLotNumber,
    double RoadWidth);

/// <summary>
/// A temp-line chain with the points where each of its ends continues along an edge line, if any.
/// </summary>
internal sealed record ExtendedTempLineGroup(
    AutomaticTempLineGroup OriginalSegment,
    ScPoint? StartExtensionPoint,
    ScPoint? EndExtensionPoint);
