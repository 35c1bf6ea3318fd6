/*
 * Computes the distance and azimuth between two points, then replaces either value with a
 * correction where one is found. The correction comes first from the dataset's
 * TryGetCorrectionAtPoints and, failing that and only for resultant or route correction types,
 * from a caller-owned lookup keyed by millimetre-rounded coordinates. StoreReciprocalSegments
 * fills that lookup with both directions of a corrected segment, so later queries in either
 * direction find it. TryGetCorrectedSegment and ResolveCorrectedSegment read it with the same key
 * scheme, so entries must be stored before a resolution can use them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Boundary;
using GalriNor.App;
using GalriNor.App.Services.Survey;
using ScPoint = GalriNor.App.CAD.Entities.ScPoint;

namespace Subdivision
{
    public static class SegmentCorrector
    {
        /// <summary>
        /// The dataset always takes precedence. The caller's lookup is consulted only when the
        /// dataset has no match, the type is a resultant or route type, and a lookup was passed.
        /// The returned status tells which of the three outcomes produced the values.
        /// </summary>
        public static PolarMeasurement ResolveCorrectedSegment(
            ScPoint fromPoint,
            ScPoint toPoint,
            string correctionType,
            string orientationMode,
            string transformMode,
            int rotationDirection,
            int anchorType,
            LdcCorrectionResolver dataset,
            IReadOnlyDictionary<string, LdcCorrectedSegmentData> resultantSegmentLookup = null)
        {
            // These raw values are the result when no correction is found, and they are also
            // passed to the dataset query.
            double distance = GeoMath.Distance(fromPoint, toPoint);
            double azimuth = GeoMath.Bearing(fromPoint, toPoint);
            string status = Strings.LdcCorrectionStatusNone;

            if (dataset.TryGetCorrectionAtPoints(
                    correctionType,
                    orientationMode,
                    transformMode,
                    rotationDirection,
                    anchorType,
                    fromPoint,
                    toPoint,
                    azimuth,
                    distance,
                    out LdcCorrectedSegmentData correction))
            {
                // ApplyToMetrics may overwrite only one of the two values and leave the other as
                // measured.
                ApplyToMetrics(fromPoint, toPoint, correctionType, correction, ref distance, ref azimuth);
                status = Strings.LdcCorrectionStatusApplied;
            }
            else if (IsResultantCorrectionType(correctionType)
                     && resultantSegmentLookup != null
                     && TryGetCorrectedSegment(resultantSegmentLookup, fromPoint, toPoint, out LdcCorrectedSegmentData routeCorrection))
            {
                ApplyToMetrics(fromPoint, toPoint, correctionType, routeCorrection, ref distance, ref azimuth);
                status = Strings.LdcCorrectionStatusUsingRouteCorrection;
            }

            return new PolarMeasurement(distance, azimuth, status);
        }

        public static void StoreReciprocalSegments(
            IDictionary<string, LdcCorrectedSegmentData> resultantSegmentLookup,
            ScPoint fromPoint,
            ScPoint toPoint,
            double correctedDistance,
            double correctedAzimuth)
        {
            // Keys depend on direction, so the forward and reverse entries are distinct. Both have
            // their distance and bearing flags set, so ApplyToMetrics replaces both values on a
            // hit.
            resultantSegmentLookup[CreateResultantCorrectionKey(fromPoint, toPoint)] = new LdcCorrectedSegmentData(
                correctedDistance,
                true,
                true,
                CreateBearingData(correctedAzimuth),
                null,
                null,
                null,
                null);
            // The reverse bearing is the forward azimuth plus 180 degrees, wrapped by
            // NormalizeAngle. For example, 30 becomes 210 before normalization.
            resultantSegmentLookup[CreateResultantCorrectionKey(toPoint, fromPoint)] = new LdcCorrectedSegmentData(
                correctedDistance,
                true,
                true,
                CreateBearingData(GeoMath.NormalizeAngle(correctedAzimuth + 180d)),
                null,
                null,
                null,
                null);
        }

        public static bool TryGetCorrectedSegment(
            IReadOnlyDictionary<string, LdcCorrectedSegmentData> resultantSegmentLookup,
            ScPoint fromPoint,
            ScPoint toPoint,
            out LdcCorrectedSegmentData correction)
        {
            // The key is built exactly as in StoreReciprocalSegments, so points that round to the
            // same millimetre match.
            return resultantSegmentLookup.TryGetValue(
                CreateResultantCorrectionKey(fromPoint, toPoint),
                out correction);
        }

        /// <summary>
        /// Each value is replaced only when its flag is set. A bearing flag with a null Bearing
        /// leaves the azimuth unchanged.
        /// </summary>
        private static void ApplyToMetrics(
            ScPoint fromPoint,
            ScPoint toPoint,
            string correctionType,
            LdcCorrectedSegmentData correction,
            ref double distance,
            ref double azimuth)
        {
            if (correction.HasDistanceCorrection)
            {
                distance = correction.Distance;
            }
            if (correction.HasBearingCorrection && correction.Bearing != null)
            {
                // For resultant types, the stored azimuth is passed through RotateBearing with the
                // segment's points. Other types use the stored azimuth unchanged.
                azimuth = IsResultantCorrectionType(correctionType)
                    ? GeoMath.RotateBearing(correction.Bearing.Azimuth, fromPoint, toPoint)
                    : correction.Bearing.Azimuth;
            }
        }

        private static bool IsResultantCorrectionType(string correctionType)
        {
            // Matches either of two type strings, ignoring case.
            return correctionType.Equals(Strings.MetricsResultantCalculation, StringComparison.OrdinalIgnoreCase)
                   || correctionType.Equals(Strings.ButtonRouteCalculation, StringComparison.OrdinalIgnoreCase);
        }

        private static string CreateResultantCorrectionKey(ScPoint fromPoint, ScPoint toPoint)
        {
            // The key has the form x:y->x:y in whole millimetres. For example, a PreciseX of
            // 1234.5674 gives 1234567, so coordinates within half a millimetre share a key.
            return $"{QuantizeMillimetres(fromPoint.PreciseX)}:{QuantizeMillimetres(fromPoint.PreciseY)}->{QuantizeMillimetres(toPoint.PreciseX)}:{QuantizeMillimetres(toPoint.PreciseY)}";
        }

        private static long QuantizeMillimetres(double value)
        {
            // Scales metres to millimetres and rounds halves away from zero: 0.0005 gives 1 and
            // -0.0005 gives -1.
            return (long)Math.Round(value * 1000d, MidpointRounding.AwayFromZero);
        }

        private static LdcBearingData CreateBearingData(double azimuth)
        {
            // The quadrant components supply the text fields, with minutes formatted by
            // UiFormatMinuteSeconds, while the last argument keeps the normalized decimal azimuth.
            DegreeMinuteSecond components = GeoMath.QuadrantToDms(azimuth, false);
            return new LdcBearingData(
                components.NS,
                components.Degree.ToString(CultureInfo.InvariantCulture),
                components.Minute.ToString(Strings.UiFormatMinuteSeconds, CultureInfo.InvariantCulture),
                components.EW,
                GeoMath.NormalizeAngle(azimuth));
        }
    }
}
