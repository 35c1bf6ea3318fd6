/*
 * Builds an immutable set of callout drawing options, either from explicit constructor arguments
 * or from a string-keyed preference map. FromPreferences reads each option by key and uses a fixed
 * default when the map is null, the key is absent or the text does not parse. The arrow size comes
 * from PreferencesSidecar.ComputeScaleFromValues rather than from a key of its own. Deconstruct
 * lets callers unpack all four values in one tuple-style assignment.
 */
using System.Collections.Generic;
using System.Globalization;
using Subdivision;

namespace GalriNor.App.CAD.Annotation
{
    /// <summary>
    /// Immutable renderer-neutral workspace preferences for clicked parcel-label callouts.
    /// </summary>
    public sealed record ParcelLabelCalloutSettings
    {
        public ParcelLabelCalloutSettings(
            bool drawRectangle = true,
            bool filletRectangle = false,
            double arrowSize = 2.0,
            double labelSpacingFactor = 1.5)
        {
            this.DrawRectangle = drawRectangle;
            this.FilletRectangle = filletRectangle;
            this.ArrowSize = arrowSize;
            this.LabelSpacingFactor = labelSpacingFactor;
        }

        public bool DrawRectangle { get; init; }

        public bool FilletRectangle { get; init; }

        public double ArrowSize { get; init; }

        public double LabelSpacingFactor { get; init; }

        /// <summary>
        /// Reads values from the app-owned Ui.* preference namespace.
        /// </summary>
        public static ParcelLabelCalloutSettings FromPreferences(IReadOnlyDictionary<string, string>? preferences)
        {
            bool drawRectangle = ParseBool(
                preferences,
                AppPreferenceKeys.UiParcelClickDrawRectangle,
                defaultValue: true);
            bool filletRectangle = ParseBool(
                preferences,
                AppPreferenceKeys.UiParcelClickFilletRectangle,
                defaultValue: false);
            // Arrow size skips ParseDouble, so neither the finite check nor the positive-value
            // guard applied to the spacing factor covers it.
            double arrowSize = PreferencesSidecar.ComputeScaleFromValues(preferences);
            double labelSpacingFactor = ParseDouble(
                preferences,
                AppPreferenceKeys.UiParcelClickLabelSpacingFactor,
                defaultValue: 1.5);

            // A parsed spacing factor of zero or below, such as "-2", is replaced by 1.5, the same
            // value used when the key is missing.
            return new ParcelLabelCalloutSettings(
                drawRectangle,
                filletRectangle,
                arrowSize,
                labelSpacingFactor > 0.0 ? labelSpacingFactor : 1.5);
        }

        public void Deconstruct(
            out bool drawRectangle,
            out bool filletRectangle,
            out double arrowSize,
            out double labelSpacingFactor)
        {
            drawRectangle = this.DrawRectangle;
            filletRectangle = this.FilletRectangle;
            arrowSize = this.ArrowSize;
            labelSpacingFactor = this.LabelSpacingFactor;
        }

        private static bool ParseBool(
            IReadOnlyDictionary<string, string>? values,
            string key,
            bool defaultValue)
        {
            // bool.TryParse accepts only "true" or "false", ignoring case; text such as "1" or
            // "yes" yields the default.
            if (values is null || !values.TryGetValue(key, out string? raw) ||
                !bool.TryParse(raw, out bool value))
            {
                return defaultValue;
            }

            return value;
        }

        private static double ParseDouble(
            IReadOnlyDictionary<string, string>? values,
            string key,
            double defaultValue)
        {
            // Invariant-culture parsing makes "1.25" read the same on every machine. Thousands
            // separators are allowed, so "1,500" reads as 1500. Any non-finite result also falls
            // back to the default.
            if (values is null ||
                !values.TryGetValue(key, out string? raw) ||
                !double.TryParse(
                    raw,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture,
                    out double value) ||
                !double.IsFinite(value))
            {
                return defaultValue;
            }

            return value;
        }
    }
}
