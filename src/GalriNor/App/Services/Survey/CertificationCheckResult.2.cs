/*
 * Immutable outcome of a certification check: validity flag, titled message and inconsistency
 * count.
 */
using GalriNor.App.Models;

namespace GalriNor.App.Services.Survey;

public sealed record CertificationCheckResult(bool IsValid, string Title, string Message, int InconsistencyCount);
