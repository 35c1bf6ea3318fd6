/*
 * Pairs the action chosen in the topo-point import dialog with its request.
 */
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Models.Survey;

public sealed record ImportTopoPointsDialogResult(
    ImportTopoPointsDialogAction Action,
    ImportTopoPointsRequest Request);
