/*
 * Pairs the chosen dialog action with a request that may be null.
 */
namespace GalriNor.App.Models.Survey;

public sealed record GenerateEtdDialogResult(GenerateEtdDialogAction Action, GenerateEtdRequest? Request);
