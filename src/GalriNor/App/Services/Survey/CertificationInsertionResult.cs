using GalriNor.App.Models;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Result of the certification insertion operation.
/// </summary>
/// <param name="Success">Whether the certification was inserted successfully.</param>
/// <param name="Message">Error or info message.</param>
/// <param name="Mode">The certification mode that was used.</param>
/// <param name="Origin">The insertion point.</param>
/// <param name="EntitiesAdded">Number of entities added.</param>
public sealed record CertificationInsertionResult(
    bool Success,
    string Message,
    PlanCertificationMode Mode,
    CAD.Entities.ScPoint Origin,
    int EntitiesAdded = 0,
    IReadOnlyList<string>? Warnings = null);
