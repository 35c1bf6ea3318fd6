namespace GalriNor.App.Models.Survey;

/// <summary>
/// Pairs the dialog's chosen action with its request, so callers branch on Action before using
/// Request.
/// </summary>
public sealed record TitleTechDescDialogResult(
    TitleTechDescDialogAction Action,
    TitleTechDescRequest Request);
