/*
 * Keeps the first item for each trimmed, case-insensitive combination of northing, easting and
 * name, in input order, and passes through every item whose three keys are all blank.
 */
using System;
using System.Collections.Generic;

namespace App.LotAdjustment;

public static class RowDeduplicator
{
    public static List<T> DistinctByKeys<T>(IEnumerable<T> points,Func<T, string> selectNorthing,Func<T, string> selectEasting,Func<T, string> selectName)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(selectNorthing);
        ArgumentNullException.ThrowIfNull(selectEasting);
        ArgumentNullException.ThrowIfNull(selectName);

        var seen = new HashSet<(string Northing, string Easting, string Name)>();
        var result = new List<T>();

        foreach (var point in points)
        {
            var northing = Normalize(selectNorthing(point));
            var easting = Normalize(selectEasting(point));
            var name = Normalize(selectName(point));

            // Items with all three keys blank are never matched against each other, so every blank
            // row survives.
            if (northing.Length == 0 && easting.Length == 0 && name.Length == 0)
            {
                result.Add(point);
                continue;
            }

            // HashSet.Add returns false for a key already seen, so " 100a" and "100A" with equal
            // easting and name keep only the first item.
            if (seen.Add((northing, easting, name)))
            {
                result.Add(point);
            }
        }

        return result;
    }

    /// <summary>
    /// Null becomes empty, so null and whitespace-only values compare equal.
    /// </summary>
    private static string Normalize(string value)
        => value?.Trim().ToUpperInvariant() ?? string.Empty;
}
