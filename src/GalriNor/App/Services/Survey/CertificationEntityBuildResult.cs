/*
 * Certification entities that were built, plus any warnings, both as read-only lists.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

public sealed record CertificationEntityBuildResult(
    IReadOnlyList<ScEntity> Entities,
    IReadOnlyList<string> Warnings);
