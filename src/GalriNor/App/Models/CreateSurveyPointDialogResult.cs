/*
 * Carries one CreateSurveyPointOptions value as an immutable record compared by value.
 */
namespace GalriNor.App.Models;

public sealed record CreateSurveyPointDialogResult(CreateSurveyPointOptions Options);
