namespace GalriNor.App.Models.Survey;

/// <summary>
/// Pairs the chosen action with the request so both travel together.
/// </summary>
public sealed record LotDescriptionDialogResult(LotDescriptionDialogAction Action, LotDescriptionRequest Request);
