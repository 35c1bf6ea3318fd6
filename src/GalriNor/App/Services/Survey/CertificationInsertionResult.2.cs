/*
 * Immutable outcome of a certification insertion: success flag, message, mode, insertion point,
 * entity count and warnings.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace GalriNor.App.Services.Survey;

public sealed record CertificationInsertionResult(
    bool Inserted,
    string Message,
    PlanCertificationMode Mode,
    ScPoint InsertionPoint,
    int EntityCount,
    IReadOnlyList<string> Warnings);
