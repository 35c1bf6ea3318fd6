/*
 * Reduces a parsed GNSS position solution to one statistics object and copies a subset of it onto
 * a baseline result. Compute takes the mean ECEF position of all epochs as its reference point and
 * turns each epoch's offset from that mean into east, north and height components. Those
 * components feed the RMS, mean, minimum and maximum figures, while status labels, satellite
 * counts, ratios and GPS times give the remaining fields. CopyStatisticsToBaseline is meant to run
 * on Compute's output and turns the derived figures into null when no epochs were counted.
 */
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public static class StatisticsCalculator
{
    public static GnssEpochStatistics Compute(GnssPosSolution solution)
    {
        var statistics = new GnssEpochStatistics();
        // A null or empty solution returns the default object. This guard is needed because the
        // Average, Min and Max calls below throw on empty lists, and OccupationDuration reads the
        // first element directly.
        if (solution == null || solution.Epochs.Count == 0)
        {
            return statistics;
        }

        IReadOnlyList<GnssEpochSolution> epochs = solution.Epochs;
        // The reference point is the epochs' own mean, so the east, north and height figures
        // measure scatter around the average position, not error against a known coordinate.
        double meanX = epochs.Average(x => x.EcefX);
        double meanY = epochs.Average(x => x.EcefY);
        double meanZ = epochs.Average(x => x.EcefZ);

        List<double> eastErrors = new();
        List<double> northErrors = new();
        List<double> heightErrors = new();
        // Epochs without a satellite count are dropped, so the satellite figures may cover fewer
        // epochs than EpochCount, and LastSatellites comes from the last epoch that has a count.
        List<int> satellites = epochs
            .Select(x => x.SatelliteCount)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .ToList();

        foreach (GnssEpochSolution epoch in epochs)
        {
            var (east, north, height) = CoordinateConverter.EcefDeltaToEnu(
                epoch.EcefX,
                epoch.EcefY,
                epoch.EcefZ,
                meanX,
                meanY,
                meanZ);

            eastErrors.Add(east);
            northErrors.Add(north);
            heightErrors.Add(height);
        }

        statistics.EpochCount = epochs.Count;
        // Fixed epochs are matched against PosFileReader's constant, while float and single epochs
        // are matched against the enum member names.
        statistics.FixedEpochCount = CountByStatus(epochs, PosFileReader.FixedStatus);
        statistics.FloatEpochCount = CountByStatus(epochs, GnssSolutionStatus.Float.ToString());
        statistics.SingleEpochCount = CountByStatus(epochs, GnssSolutionStatus.Single.ToString());
        statistics.FixedPercentage = Percentage(statistics.FixedEpochCount, epochs.Count);
        statistics.FloatPercentage = Percentage(statistics.FloatEpochCount, epochs.Count);
        statistics.AverageSatellites = satellites.Count == 0 ? 0 : satellites.Average();
        statistics.MinimumSatellites = satellites.Count == 0 ? 0 : satellites.Min();
        statistics.MaximumSatellites = satellites.Count == 0 ? 0 : satellites.Max();
        statistics.LastSatellites = satellites.Count == 0 ? 0 : satellites[^1];
        statistics.OccupationDurationSeconds = OccupationDuration(epochs);
        statistics.RmsEast = RootMeanSquare(eastErrors);
        statistics.RmsNorth = RootMeanSquare(northErrors);
        statistics.RmsHeight = RootMeanSquare(heightErrors);
        statistics.MeanEast = eastErrors.Average();
        statistics.MeanNorth = northErrors.Average();
        statistics.MeanHeight = heightErrors.Average();
        statistics.MinEast = eastErrors.Min();
        statistics.MaxEast = eastErrors.Max();
        statistics.MinNorth = northErrors.Min();
        statistics.MaxNorth = northErrors.Max();
        statistics.MinHeight = heightErrors.Min();
        statistics.MaxHeight = heightErrors.Max();
        // This is taken from the last epoch that carries a ratio, not necessarily the final epoch,
        // and it is null when no epoch has one.
        statistics.LastRatio = epochs.LastOrDefault(x => x.Ratio.HasValue)?.Ratio;
        return statistics;
    }

    public static void CopyStatisticsToBaseline(GnssBaselineResult baseline, GnssEpochStatistics statistics)
    {
        baseline.EpochCount = statistics.EpochCount;
        baseline.FixedEpochCount = statistics.FixedEpochCount;
        baseline.FloatEpochCount = statistics.FloatEpochCount;
        baseline.SingleEpochCount = statistics.SingleEpochCount;
        // When EpochCount is zero the derived fields become null instead of the zero defaults left
        // by Compute's empty-input path.
        baseline.FixedPercentage = statistics.EpochCount == 0 ? null : statistics.FixedPercentage;
        baseline.FloatPercentage = statistics.EpochCount == 0 ? null : statistics.FloatPercentage;
        baseline.AverageSatellites = statistics.EpochCount == 0 ? null : statistics.AverageSatellites;
        baseline.OccupationDurationSeconds = statistics.EpochCount == 0 ? null : statistics.OccupationDurationSeconds;
        baseline.RmsEast = statistics.EpochCount == 0 ? null : statistics.RmsEast;
        baseline.RmsNorth = statistics.EpochCount == 0 ? null : statistics.RmsNorth;
        baseline.RmsHeight = statistics.EpochCount == 0 ? null : statistics.RmsHeight;
    }

    private static int CountByStatus(IEnumerable<GnssEpochSolution> epochs, string status)
    {
        // Status strings are compared without regard to case against the labels PosFileReader
        // gives the epochs.
        return epochs.Count(x => x.SolutionStatus.Equals(status, StringComparison.OrdinalIgnoreCase));
    }

    private static double Percentage(int count, int total)
    {
        // A non-positive total gives 0 instead of dividing by zero. For example, 45 fixed epochs
        // out of 60 gives 75.0.
        return total <= 0 ? 0 : count * 100.0 / total;
    }

    private static double RootMeanSquare(IReadOnlyCollection<double> values)
    {
        // For example, values 3 and 4 give sqrt((9 + 16) / 2), which is about 3.54.
        return values.Count == 0 ? 0 : Math.Sqrt(values.Average(x => x * x));
    }

    private static double OccupationDuration(IReadOnlyList<GnssEpochSolution> epochs)
    {
        // This assumes a non-empty list, which Compute's early return guarantees.
        var first = epochs[0];
        var last = epochs[^1];
        if (first.GpstWeek.HasValue &&
            last.GpstWeek.HasValue &&
            first.GpstSeconds.HasValue &&
            last.GpstSeconds.HasValue)
        {
            // A week holds 604800 seconds (7 × 86400), so crossing a week boundary still gives the
            // span. For example, week 2200 at 604790 s to week 2201 at 10 s gives 604800 + (10 −
            // 604790) = 20.
            double weekSeconds = (last.GpstWeek.Value - first.GpstWeek.Value) * 604800.0;
            double secondsOfWeek = last.GpstSeconds.Value - first.GpstSeconds.Value;
            return weekSeconds + secondsOfWeek;
        }

        // Without full GPS times this falls back to the epoch count minus one, so 60 epochs give
        // 59 and a single epoch gives 0.
        return Math.Max(0, epochs.Count - 1);
    }
}
