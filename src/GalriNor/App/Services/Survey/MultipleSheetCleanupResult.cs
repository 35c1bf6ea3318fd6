/*
 * Positional record pairing cleanup statistics with a read-only list of messages.
 */
using System.Collections.Generic;

namespace GalriNor.App.Services.Survey;

public sealed record MultipleSheetCleanupResult(Boundary.MultipleSheetCleanupStats Counters, IReadOnlyList<string> Messages);
