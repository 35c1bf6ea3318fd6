/*
 * Immutable record holding the chosen dialog action and whether a back-sight point exists.
 */
using System;

namespace GalriNor.App.Models.Survey;

public sealed record ConvertTraverseDialogResult(ConvertTraverseDialogAction Action, bool HasBackSightPoint);
