/*
 * Turns location fixes and heading-sensor readings into one smoothed compass heading, and offers
 * static helpers for angle normalization, parcel-side rotation and heading-to-vector conversion.
 * SmoothHeading picks a raw heading through TrySelectHeading, normalizes it, chooses a blend
 * factor by source and accuracy, then ApplySmoothing blends it into the stored heading.
 * smoothedHeading and lastSource carry state between calls, so one instance serves one heading
 * stream, restarted by Reset or a disabled call.
 */
using System;
using Core;
using GalriNor.App.CAD.Entities;

namespace ParcelImport
{
    public sealed class HeadingSmoother
    {
        /// <summary>
        /// Speed must be strictly above this for a GPS heading to win over a sensor reading.
        /// </summary>
        public const double SpeedThreshold = 1.5;

        private const double SensorAlpha = 0.35;
        private const double GpsAlpha = 0.6;
        private const double PoorAccuracyAlpha = 0.1;
        /// <summary>
        /// Only sensor readings can be flagged poor, and then each step is clamped to plus or minus
        /// 8 degrees with alpha 0.1, so one call moves the heading at most 0.8 degrees.
        /// </summary>
        private const double MaxPoorAccuracyStep = 8.0;

        private double? smoothedHeading;
        private HeadingSource? lastSource;

        public double? SmoothHeading(LocationFix location, HeadingReading reading, bool enabled)
        {
            if (!enabled)
            {
                Reset();
                return null;
            }

            if (!TrySelectHeading(location, reading, out var rawHeading, out var source, out var isAccuracyPoor))
            {
                // No heading is available here: the stored state is kept, unlike the disabled
                // case, which clears it.
                return null;
            }

            var heading = NormalizeDegrees(rawHeading);
            var alpha = source == HeadingSource.Gps ? GpsAlpha : (isAccuracyPoor ? PoorAccuracyAlpha : SensorAlpha);
            return ApplySmoothing(heading, alpha, isAccuracyPoor, source);
        }

        public void Reset()
        {
            smoothedHeading = null;
            lastSource = null;
        }

        public static double NormalizeDegrees(double degrees)
        {
            var remainder = degrees % 360.0;
            // C# % keeps the sign of the dividend, so -30 stays -30 and is shifted to 330, while
            // 720 gives 0.
            return remainder < 0.0 ? remainder + 360.0 : remainder;
        }

        public static double ApplySideOffset(double heading, ParcelSide side)
        {
            var offset = side switch
            {
                ParcelSide.Right => -90.0,
                ParcelSide.Front => 180.0,
                ParcelSide.Rear => 90.0,
                _ => 0.0
            };

            return NormalizeDegrees(heading + offset);
        }

        public static ScPoint HeadingToVector(double heading)
        {
            var radians = NormalizeDegrees(heading) * Math.PI / 180.0;
            // Sine as the first coordinate and cosine as the second make 0 degrees point along the
            // second axis and angles grow clockwise, e.g. heading 90 gives (1, 0, 0).
            return new ScPoint(Math.Sin(radians), Math.Cos(radians), 0.0);
        }

        private static bool TrySelectHeading(
            LocationFix? location,
            HeadingReading? reading,
            out double heading,
            out HeadingSource source,
            out bool isAccuracyPoor)
        {
            if (location?.SpeedMetersPerSecond is > SpeedThreshold && location.HeadingDegrees is { } movingHeading)
            {
                heading = movingHeading;
                source = HeadingSource.Gps;
                isAccuracyPoor = false;
                return true;
            }

            if (reading is { } sensorReading)
            {
                heading = sensorReading.HeadingDegrees;
                source = HeadingSource.Sensor;
                isAccuracyPoor = sensorReading.IsAccuracyPoor;
                return true;
            }

            if (location?.HeadingDegrees is { } gpsHeading)
            {
                heading = gpsHeading;
                source = HeadingSource.Gps;
                isAccuracyPoor = false;
                return true;
            }

            heading = 0.0;
            source = HeadingSource.Sensor;
            isAccuracyPoor = false;
            return false;
        }

        private double ApplySmoothing(
            double heading,
            double alpha,
            bool isAccuracyPoor,
            HeadingSource source)
        {
            if (smoothedHeading is not { } previous)
            {
                smoothedHeading = heading;
                lastSource = source;
                return heading;
            }

            var delta = ShortestAngleDelta(previous, heading);

            if (isAccuracyPoor)
            {
                delta = Math.Clamp(delta, -MaxPoorAccuracyStep, MaxPoorAccuracyStep);
            }

            if (lastSource != source &&
                source == HeadingSource.Gps)
            {
                alpha = Math.Max(alpha, GpsAlpha);
            }

            // Example: previous 350, new heading 10 and alpha 0.35 give a delta of 20 and 350 + 7
            // = 357.
            smoothedHeading = NormalizeDegrees(previous + (alpha * delta));
            lastSource = source;
            return smoothedHeading.Value;
        }

        private static double ShortestAngleDelta(
            double from,
            double to)
        {
            // For inputs in [0, 360), adding 540 keeps the dividend positive and the result falls
            // in [-180, 180): 350 to 10 yields 20, and 10 to 350 yields -20.
            return (((to - from) + 540.0) % 360.0) - 180.0;
        }

        private enum HeadingSource
        {
            Sensor,
            Gps
        }
    }
}
