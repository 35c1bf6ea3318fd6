/*
 * Carries the counts from a setout-corner cleanup and turns them into a user-facing summary.
 */
namespace GalriNor.App.Services.Survey;

public sealed record SetoutCornerCleanupResult(int TotalSetoutCorners, int DistinctCorners, int RemovedTwins)
{
    /// <summary>
    /// When nothing was removed, the summary says either that no corners were found or that all
    /// were unique. Otherwise, for example with 2 removed, 5 distinct and 7 total, it reports
    /// "Removed 2 … 5 unique … of 7 total".
    /// </summary>
    public string Summary =>
        RemovedTwins == 0
            ? TotalSetoutCorners != 0
                ? $"{TotalSetoutCorners} Setout Corner(s) already had unique IDs.\n"
                : "No Setout Corners found."
            : $"Removed {RemovedTwins} duplicate Setout Corner(s). {DistinctCorners} unique Setout Corner(s) remain of {TotalSetoutCorners} total.\n";
}
