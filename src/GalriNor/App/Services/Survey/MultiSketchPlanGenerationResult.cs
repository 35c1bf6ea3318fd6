/*
 * Immutable positional record carrying a batch run's outcome: status, folder, counts and file and
 * message lists.
 */
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

/// <summary>
/// Nothing here checks that the counts agree with each other or with the list lengths.
/// </summary>
public sealed record MultiSketchPlanGenerationResult(
    bool Success,
    string Message,
    string OutputFolder,
    int QueuedCount,
    int GeneratedCount,
    int FailedCount,
    IReadOnlyList<string> OutputFiles,
    IReadOnlyList<string> Messages);
