using App.Validation;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Bundles entities, claimant blocks and warnings as read-only lists.
/// </summary>
public sealed record ConformityCertificationEntityBuildResult(
    IReadOnlyList<ScEntity> Entities,
    IReadOnlyList<ConformityClaimantBlock> Claimants,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Carries a success flag and message with two stored counts and warnings.
/// </summary>
public sealed record ConformityCertificationInsertionResult(
    bool Succeeded,
    string Message,
    int ClaimantCount,
    int EntityCount,
    IReadOnlyList<string> Warnings);
