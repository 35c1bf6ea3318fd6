/*
 * Two immutable records hold what the TIN section dialog returns: the chosen action, panel,
 * intervals and exaggerations, plus a list of surface selections.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
namespace GalriNor.App.Models.Survey
{
public sealed record TinSectionDialogResult(TinSectionDialogAction Action, string ActivePanel, string BaseSurfaceName, IReadOnlyList<TinSectionSurfaceSelection> Surfaces, decimal SingleSampleInterval, decimal StationInterval, decimal SectionLength, decimal MultiSampleInterval, decimal VerticalExaggeration, decimal ProfileVerticalExaggeration);
/// <summary>
/// Each selection pairs a surface entity ID with its layer, handle, visibility, base flag, colour
/// and line style.
/// </summary>
public sealed record TinSectionSurfaceSelection(Guid SurfaceEntityId, string SurfaceName, string Layer, string ObjectHandle, bool Show, bool IsBase, string DisplayColor, string LineStyle);
}
