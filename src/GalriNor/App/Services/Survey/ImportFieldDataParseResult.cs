/*
 * Immutable pair of parsed survey points and the error messages produced alongside them.
 */
namespace GalriNor.App.Services.Survey;

using System.Collections.Generic;
using global::App.Validation;

public sealed record ImportFieldDataParseResult(
    IReadOnlyList<FieldSurveyPoint> Points,
    IReadOnlyList<string> Errors);
