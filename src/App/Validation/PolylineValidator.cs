/*
 * Checks a snapshot of loaded polylines and returns every problem found as a list of issues.
 * BuildReport runs five independent checks in a fixed order, and each check appends to one shared
 * list, so issues appear in the report in check order. The checks cover empty input and missing
 * required layers, the shape of each polyline, required named values and per-polyline XData, area
 * sums compared across layers, and drawing-level flags. The area checks use a shoelace area for
 * each polyline. The XData text found by ExtractXDataValue is used both in per-polyline labels and
 * in the required-value test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace App.Validation
{
    /// <summary>
    /// Inspects an already-loaded polyline snapshot and collects human-readable issues:
    /// missing layers, broken geometry, missing XData values and area mismatches.
    /// </summary>
    public sealed class PolylineValidator
    {
        /// <summary>Two areas closer than this are considered identical.</summary>
        private const double AreaTolerance = 0.5;

        /// <summary>Validates the provided snapshot. Always returns a non-null report.</summary>
        public global::Boundary.ValidationReport BuildReport(ValidationInput input)
        {
            // ThrowIfNull takes its second argument as the parameter name, so the string-table
            // text is what the exception reports as the name.
            System.ArgumentNullException.ThrowIfNull(input, Localization.StringTable.CAs());

            // No check removes or reorders entries, so swapping the calls below changes the order
            // of issues in the report.
            var issues = new System.Collections.Generic.List<global::Boundary.ValidationIssue>();
            // An early return inside this check does not stop the others: with no polylines, the
            // value and flag checks still report, while the per-polyline loops do nothing and the
            // area sums stay zero.
            CheckLayerPresence(input, issues);
            CheckPolylineGeometry(input, issues);
            CheckRequiredValues(input, issues);
            CheckAreaTolerances(input, issues);
            CheckDrawingFlags(input, issues);

            return new global::Boundary.ValidationReport(issues);
        }

        // --- Layer presence ---

        private static void CheckLayerPresence(ValidationInput input, System.Collections.Generic.List<global::Boundary.ValidationIssue> issues)
        {
            // An empty snapshot gives a single issue instead of one missing-layer issue for each
            // required layer.
            if (input.Polylines.Count == 0)
            {
                issues.Add(global::Boundary.ValidationIssue.A(Localization.StringTable.CAT()));
                return;
            }

            // Presence is read from LayerCounts, not from Polylines. GetValueOrDefault gives 0 for
            // an absent key, so a missing layer and a count of zero are treated alike. The lookup
            // uses the dictionary's own key comparison, unlike the case-insensitive match in
            // SumLayerArea.
            foreach (string layerName in new[] { Localization.StringTable.jq(), Localization.StringTable.jG(), Localization.StringTable.jF() })
            {
                if (input.LayerCounts.GetValueOrDefault(layerName) == 0)
                {
                    issues.Add(global::Boundary.ValidationIssue.a(layerName + Localization.StringTable.CAt()));
                }
            }
        }

        // --- Per-polyline geometry / XData ---

        private static void CheckPolylineGeometry(ValidationInput input, System.Collections.Generic.List<global::Boundary.ValidationIssue> issues)
        {
            foreach (GalriNor.App.CAD.Entities.ScPolyline polyline in input.Polylines)
            {
                // The label is built once and shared by all three geometry issues below; building
                // it runs ExtractXDataValue, which may parse JSON.
                string label = $"{polyline.LayerName}{Localization.StringTable.bDQ()}{ExtractXDataValue(polyline)}{Localization.StringTable.CAU()}{polyline.EnsureHandle()}{Localization.StringTable.BbH()}";

                // The three tests are independent, so one polyline can add up to three issues.
                if (!polyline.IsClosed)
                {
                    issues.Add(global::Boundary.ValidationIssue.A(label + Localization.StringTable.CAu()));
                }

                // Fewer than three vertices cannot enclose an area; SignedArea gives 0 for such a
                // polyline.
                if (polyline.Vertices.Count < 3)
                {
                    issues.Add(global::Boundary.ValidationIssue.A(label + Localization.StringTable.bVi()));
                }

                // Vertices count as duplicates at a 0.001 grid, so near-coincident points are
                // reported too.
                if (HasDuplicateVertices(polyline))
                {
                    issues.Add(global::Boundary.ValidationIssue.a(label + Localization.StringTable.CAV()));
                }
            }
        }

        /// <summary>Required named values and per-polyline XData.</summary>
        private static void CheckRequiredValues(ValidationInput input, System.Collections.Generic.List<global::Boundary.ValidationIssue> issues)
        {
            // Either of the two alternative keys satisfies this rule. Only the key's presence is
            // tested, so an empty value still passes.
            if (!input.Values.ContainsKey(Localization.StringTable.vp()) && !input.Values.ContainsKey(Localization.StringTable.aPZ()))
            {
                issues.Add(global::Boundary.ValidationIssue.a(Localization.StringTable.CAv()));
            }

            if (!input.Values.ContainsKey(Localization.StringTable.bpG()) && !input.Values.ContainsKey(Localization.StringTable.BXh()))
            {
                issues.Add(global::Boundary.ValidationIssue.a(Localization.StringTable.CAW()));
            }

            if (!input.Values.ContainsKey(Localization.StringTable.BNz()))
            {
                issues.Add(global::Boundary.ValidationIssue.a(Localization.StringTable.CAw()));
            }

            foreach (GalriNor.App.CAD.Entities.ScPolyline polyline in input.Polylines)
            {
                // The continue keeps a polyline with no XData from also being reported by the
                // value test below.
                if (polyline.XData.Items.Count == 0)
                {
                    issues.Add(global::Boundary.ValidationIssue.a(polyline.LayerName + Localization.StringTable.CAX() + polyline.EnsureHandle() + Localization.StringTable.CAx()));
                    continue;
                }

                // The first test is needed because, for the layers that get a prefix,
                // ExtractXDataValue can return just the prefix when no text item exists, so a
                // blank test on its result alone would miss that case.
                if (!polyline.XData.Items.Any(static (item) => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue)) || string.IsNullOrWhiteSpace(ExtractXDataValue(polyline)))
                {
                    issues.Add(global::Boundary.ValidationIssue.a(polyline.LayerName + Localization.StringTable.CAX() + polyline.EnsureHandle() + Localization.StringTable.CAY()));
                }
            }
        }

        // --- Tolerance checks ---

        private static void CheckAreaTolerances(ValidationInput input, System.Collections.Generic.List<global::Boundary.ValidationIssue> issues)
        {
            // Each sum is a whole number, because SumLayerArea rounds every polyline's area before
            // adding it.
            double firstLayerArea = SumLayerArea(input, Localization.StringTable.jq());
            double secondLayerArea = SumLayerArea(input, Localization.StringTable.jG());
            double thirdLayerArea = SumLayerArea(input, Localization.StringTable.jF());
            double fourthLayerArea = SumLayerArea(input, Localization.StringTable.jH());
            double fifthLayerArea = SumLayerArea(input, Localization.StringTable.jI());
            double sixthLayerArea = SumLayerArea(input, Localization.StringTable.jJ());
            // The fourth to sixth layers here are the same layers that get prefixes in
            // ExtractXDataValue.
            double partsTotal = thirdLayerArea + fourthLayerArea + fifthLayerArea + sixthLayerArea;

            // Both sums must be positive, so a missing layer is reported by the presence check and
            // not here. Since the sums are whole numbers, the 0.5 tolerance flags any difference
            // of 1 or more: for example, 100 against 101 gives 1 > 0.5.
            if (firstLayerArea > 0 && secondLayerArea > 0 && Math.Abs(firstLayerArea - secondLayerArea) > AreaTolerance)
            {
                // double.ToString() without arguments formats with the current culture.
                issues.Add(global::Boundary.ValidationIssue.a($"{Localization.StringTable.CAy()}{firstLayerArea.ToString()}{Localization.StringTable.CAZ()}{secondLayerArea.ToString()}{Localization.StringTable.bKp()}"));
            }

            // This compares the first layer with the sum of layers three to six, guarded against
            // zero in the same way as above.
            if (firstLayerArea > 0 && partsTotal > 0 && Math.Abs(firstLayerArea - partsTotal) > AreaTolerance)
            {
                issues.Add(global::Boundary.ValidationIssue.a($"{Localization.StringTable.CAz()}{partsTotal.ToString()}{Localization.StringTable.CaA()}{firstLayerArea.ToString()}{Localization.StringTable.bKp()}"));
            }
        }

        // --- Overall drawing flags ---

        private static void CheckDrawingFlags(ValidationInput input, System.Collections.Generic.List<global::Boundary.ValidationIssue> issues)
        {
            if (!input.HasBoundaryTd)
            {
                issues.Add(global::Boundary.ValidationIssue.a(Localization.StringTable.Caa()));
            }

            if (!input.HasBlockTd)
            {
                issues.Add(global::Boundary.ValidationIssue.B(Localization.StringTable.CaB()));
            }

            // One issue is raised only when both are absent; either flag alone is enough.
            if (!input.HasBoundaryOverlays && !input.HasConsoBdry)
            {
                issues.Add(global::Boundary.ValidationIssue.B(Localization.StringTable.Cab()));
            }
        }

        // --- Helpers ---

        private static double SumLayerArea(ValidationInput input, string layerName)
        {
            // Layer names match case-insensitively. Each polyline's absolute area is rounded to a
            // whole number, with halves going away from zero, before summing: areas 10.4 and 10.6
            // give 10 + 11 = 21.
            return input.Polylines
                .Where((polyline) => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                .Sum((polyline) => Math.Round(Math.Abs(SignedArea(polyline)), 0, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Shoelace formula: the sign follows vertex order, and callers take the absolute value.
        /// For the square (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4 and 0, so the sum is 8 and
        /// the result is 4.
        /// </summary>
        private static double SignedArea(GalriNor.App.CAD.Entities.ScPolyline polyline)
        {
            double sum = 0;
            for (int index = 0; index < polyline.Vertices.Count; index++)
            {
                GalriNor.App.CAD.Entities.ScPoint current = polyline.Vertices[index];
                // The modulo pairs the last vertex with the first, so the ring is closed whether
                // or not IsClosed is set. With no vertices the loop never runs and 0 is returned.
                GalriNor.App.CAD.Entities.ScPoint next = polyline.Vertices[(index + 1) % polyline.Vertices.Count];
                sum += current.PreciseX * next.PreciseY - next.PreciseX * current.PreciseY;
            }

            return sum / 2;
        }

        private static bool HasDuplicateVertices(GalriNor.App.CAD.Entities.ScPolyline polyline)
        {
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (GalriNor.App.CAD.Entities.ScPoint vertex in polyline.Vertices)
            {
                // Coordinates are snapped to a 0.001 grid with Math.Round's default to-even
                // rounding. X values 1.0004 and 1.0001 both map to 1000 and collide, while 1.0004
                // and 1.0006 map to 1000 and 1001 and do not.
                string key = $"{Math.Round(vertex.PreciseX / 0.001).ToString()}{Localization.StringTable.Bbd()}{Math.Round(vertex.PreciseY / 0.001).ToString()}";
                // HashSet.Add returns false for a key already present, so the scan stops at the
                // first repeat. A vertex list that repeats its first point at the end is reported
                // as well.
                if (!seen.Add(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the non-empty text items (code 1000) of the entity's XData and returns the first
        /// JSON value found under one of the known keys; otherwise the first text item, prefixed
        /// for the layers that need it.
        /// </summary>
        private static string ExtractXDataValue(GalriNor.App.CAD.Entities.ScEntity entity)
        {
            // The list is materialised because it is enumerated twice, by the JSON loop and by
            // FirstOrDefault.
            var texts = new System.Collections.Generic.List<string>(entity.XData.Items
                .Where(static (item) => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
                .Select(static (item) => item.StringValue.Trim()));

            foreach (string text in texts)
            {
                // Keys are tried in this order within each text, and earlier texts win over later
                // ones.
                if (TryGetJsonValue(text, Localization.StringTable.bVL(), out string value) || TryGetJsonValue(text, Localization.StringTable.cS(), out value) || TryGetJsonValue(text, Localization.StringTable.bVl(), out value))
                {
                    return value ?? string.Empty;
                }
            }

            // Fallback: the first text item, prefixed according to the layer.
            string firstText = texts.FirstOrDefault() ?? string.Empty;
            // These three layers are the ones summed as parts in CheckAreaTolerances.
            if (entity.LayerName.Equals(Localization.StringTable.jH(), StringComparison.OrdinalIgnoreCase))
            {
                return EnsurePrefix(firstText, Localization.StringTable.aur());
            }

            if (entity.LayerName.Equals(Localization.StringTable.jI(), StringComparison.OrdinalIgnoreCase))
            {
                return EnsurePrefix(firstText, Localization.StringTable.ami());
            }

            if (entity.LayerName.Equals(Localization.StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
            {
                // This layer uses its own name as the prefix.
                return EnsurePrefix(firstText, Localization.StringTable.jJ());
            }

            return firstText;
        }

        /// <summary>
        /// Normalises the text and makes sure it starts with the given prefix.
        /// </summary>
        private static string EnsurePrefix(string text, string prefix)
        {
            // The pattern and replacement come from the string table. Trimming is done after the
            // replacement.
            string cleaned = Regex.Replace(text, Localization.StringTable.bPI(), Localization.StringTable.bDQ()).Trim();
            if (!cleaned.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // With an empty text, the result is the prefix plus separator, trimmed.
                return (prefix + Localization.StringTable.bDQ() + cleaned).Trim();
            }

            return cleaned;
        }

        /// <summary>Tries to read a value by key from a JSON object; returns <see langword="false"/> for free text.</summary>
        private static bool TryGetJsonValue(string text, string key, out string value)
        {
            value = null;
            // This cheap marker test skips parsing, and the exception it could raise, for plain
            // text.
            if (!text.TrimStart().StartsWith(Localization.StringTable.Bbh(), StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                // The first property that matches case-insensitively decides the result, even when
                // its value is not a string; later properties with the same name are not looked
                // at.
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (property.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        // Non-string JSON values such as numbers give no value, so the caller
                        // falls back to the plain text.
                        value = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                        return !string.IsNullOrWhiteSpace(value);
                    }
                }
            }
            catch (JsonException)
            {
                // Not valid JSON; the caller falls back to the plain text.
            }

            return false;
        }
    }
}
