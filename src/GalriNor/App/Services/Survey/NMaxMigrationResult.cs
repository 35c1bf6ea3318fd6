/*
 * Outcome of a migration, made of a success flag, a message and statistics; Failure builds an
 * unsuccessful result with fresh, zeroed statistics.
 */
using Boundary;

namespace GalriNor.App.Services.Survey;

public sealed record NMaxMigrationResult(bool Success, string Message, MigrationStats Stats)
{
    public static NMaxMigrationResult Failure(string message)
    {
        return new NMaxMigrationResult(
            Success: false,
            Message: message,
            Stats: new MigrationStats());
    }
}
