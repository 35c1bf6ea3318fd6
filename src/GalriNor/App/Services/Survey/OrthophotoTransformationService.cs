/*
 * Turns GeoTIFF metadata and the image's pixel size into an insertion point plus width and height
 * vectors for placing an orthophoto in a target coordinate system. Transform first asks GeoTiffCrs
 * whether the metadata is compatible with the target, then computes source bounds, then picks a
 * path. The direct path scales world coordinates, the geographic path converts corners through
 * OrthophotoWgsToPrsConverter and OrthophotoGeoToGridConverter, and a name-based fallback reuses
 * the direct path. Results and failures both come back in OrthophotoTransformationResult, whose
 * Success stays false unless a path succeeds.
 */
using System;
using System.Runtime.CompilerServices;
using App.LotAdjustment;
using Localization;
using GalriNor.App.Services.Survey;

#pragma warning disable S101

namespace GalriNor.App.Services.Survey
{
    /// <summary>
    /// Success starts false and Message empty; the width and height vectors describe the image
    /// edges starting from InsertionPoint, in target units.
    /// </summary>
    public sealed class OrthophotoTransformationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public GeoTiffTransformationKind TransformationType { get; set; }
        public MapPoint InsertionPoint { get; set; }
        public MapVector WidthVector { get; set; }
        public MapVector HeightVector { get; set; }
        public GeoWorldBounds SourceBounds { get; set; }
    }
}

namespace App.LotAdjustment
{
    /// <summary>
    /// Vysokoúrovňová služba pre orchestráciu transformácie orthophoto súborov
    /// </summary>
    public sealed class OrthophotoTransformer
    {
        /// <summary>
        /// Transformuje orthophoto na zadané súradnice
        /// </summary>
        public OrthophotoTransformationResult Transform(
            GeoTiffCrs metadata,
            int imageWidth,
            int imageHeight,
            string targetDestination)
        {
            // Early returns leave Success false, so callers can tell outcomes apart from Success
            // and Message alone.
            var result = new OrthophotoTransformationResult();

            try
            {
                // Krok 1: Kontrola kompatibility
                var compatibilityResult = metadata.CheckCompatibility(targetDestination);
                if (!compatibilityResult.IsCompatible)
                {
                    result.Message = compatibilityResult.Message;
                    return result;
                }

                // Krok 2: Výpočet zdrojových hraníc
                if (!metadata.CalculateSourceBounds(imageWidth, imageHeight, out var sourceBounds))
                {
                    result.Message = StringTable.CmE();
                    return result;
                }

                result.SourceBounds = sourceBounds;

                // Krok 3: Transformácia podľa typu
                if (!compatibilityResult.RequiresTransformation)
                {
                    // Priama transformácia
                    result.Success = TransformDirect(metadata, imageWidth, imageHeight, sourceBounds,
                        out var insertionPoint, out var widthVector, out var heightVector);

                    // TransformDirect assigns every output even when it fails, so default points
                    // and vectors are copied when Success is false.
                    result.InsertionPoint = insertionPoint;
                    result.WidthVector = widthVector;
                    result.HeightVector = heightVector;
                    result.Message = StringTable.Cme();
                    result.TransformationType = GeoTiffTransformationKind.Metric;
                }
                else
                {
                    // Transformácia geodetické → PrsJTSK
                    switch (compatibilityResult.TransformationType)
                    {
                        case GeoTiffTransformationKind.Imperial:
                            // The out argument replaces result with the object
                            // TransformWgsPrsDirect creates, so its failure Message is what the
                            // next lines keep. Any value assigned to result before this call is
                            // not in that object.
                            bool success = TransformWgsPrsDirect(metadata, imageWidth, imageHeight, targetDestination, out result);
                            result.Success = success;
                            result.Message = result.Success ? StringTable.CmF() : result.Message;
                            result.TransformationType = GeoTiffTransformationKind.Imperial;
                            break;
                          
                        case GeoTiffTransformationKind.Survey:
                            // Succeeds only when the projection name matches the StringTable text,
                            // in which case the direct path is reused.
                            result.Success = TransformGeodeticToPrsJtskBounds(metadata, imageWidth, imageHeight, sourceBounds,
                                out var insertionPoint2, out var widthVector2, out var heightVector2);

                            result.InsertionPoint = insertionPoint2;
                            result.WidthVector = widthVector2;
                            result.HeightVector = heightVector2;
                            result.Message = result.Success ?
                             StringTable.CmG() :
                                StringTable.Cmf();

                            result.TransformationType = GeoTiffTransformationKind.Survey;
                            break;
                        default:
                            // Any other kind leaves Success false and only sets a message.
                            result.Message = StringTable.Cmg();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the compatibility check, bounds or converters end here with the
                // exception text appended; Success is not changed.
                result.Message = StringTable.CmH() + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Priama transformácia bez WGS84 konverzie
        /// </summary>
        private static bool TransformDirect(
            GeoTiffCrs metadata,
            int imageWidth,
            int imageHeight,
            GeoWorldBounds sourceBounds,
            out MapPoint insertionPoint,
            out MapVector widthVector,
            out MapVector heightVector)
        {
            // Out parameters must be assigned before the early return, so defaults are set first.
            insertionPoint = default;
            widthVector = default;
            heightVector = default;

            // Transformácia source bounds do cieľových súradníc
            if (!metadata.TransformPixelToWorld(0, imageHeight, out double worldX1, out double worldY1))
                return false;

            // Pixel (0, imageHeight) is the lower-left corner because pixel rows grow downward;
            // its world position and the bounds are multiplied by LinearUnitSize. With size 1 and
            // 1000×500 bounds, width is (1000, 0) and height is (0, 500), so placement is
            // axis-aligned.
            double scale = metadata.LinearUnitSize;
            insertionPoint = new MapPoint(worldX1 * scale, worldY1 * scale);
            widthVector = new MapVector(sourceBounds.Width * scale, 0);
            heightVector = new MapVector(0, sourceBounds.Height * scale);

            return true;
        }

        /// <summary>
        /// Transformácia cez WGS84 (konzistentná hranica)
        /// </summary>
        private static bool TransformWgsPrsDirect(
            GeoTiffCrs metadata,
            int imageWidth,
            int imageHeight,
            string targetProjection,
            out OrthophotoTransformationResult result)
        {
            // A fresh result is created because the out parameter must be assigned before any
            // return; Success is left for the caller to set.
            result = new OrthophotoTransformationResult();

            // Transformácia všetkých rohov do WGS84
            if (!metadata.TransformPixelToWorld(0, imageHeight, out double leftWgs, out double bottomWgs) ||
                !metadata.TransformPixelToWorld(imageWidth, imageHeight, out double rightWgs, out double topWgs) ||
                !metadata.TransformPixelToWorld(0, 0, out double cornerLeftBottomWgs, out double cornerLeftTopWgs))
            {
                // The || chain stops at the first corner lookup that fails, and no conversion
                // runs.
                result.Message = StringTable.Cmh();
                return false;
            }

            // Konverzia hraníc do cieľového systému
            var insertionPoint = ConvertWgsToGrid(bottomWgs, leftWgs, targetProjection); // Ľavý dolný roh
            // Each call passes a corner's world Y as latitude and world X as longitude, for pixels
            // (0, imageHeight), (imageWidth, imageHeight) and (0, 0) in turn.
            var insertionRigntPoint = ConvertWgsToGrid(topWgs, rightWgs, targetProjection); // Pravý dolný roh
            var insertionLeftPoint = ConvertWgsToGrid(cornerLeftTopWgs, cornerLeftBottomWgs, targetProjection); // Ľavý horný roh
            
            result.InsertionPoint = insertionPoint; // Ľavý dolný roh
            // Width and height are differences from the lower-left point, so unlike the direct
            // path they can be rotated or skewed when the grid is not aligned with the geographic
            // axes.
            result.WidthVector = new MapVector(insertionRigntPoint.X - insertionPoint.X, insertionRigntPoint.Y - insertionPoint.Y); // Šírka
            result.HeightVector = new MapVector(insertionLeftPoint.X - insertionPoint.X, insertionLeftPoint.Y - insertionPoint.Y); // Výška
            return true;
        }



        private static bool TransformGeodeticToPrsJtskBounds(
            GeoTiffCrs metadata,
            int imageWidth,
            int imageHeight,
            GeoWorldBounds sourceBounds,
            out MapPoint insertionPoint,
            out MapVector widthVector,
            out MapVector heightVector)
        {
            // The name match ignores case; any other name fails with default outputs.
            if (metadata.ProjectionName.Contains(StringTable.bOU(), StringComparison.OrdinalIgnoreCase))
                return TransformDirect(metadata, imageWidth, imageHeight, sourceBounds,
                    out insertionPoint, out widthVector, out heightVector);

            insertionPoint = default;
            widthVector = default;
            heightVector = default;

            return false;
        }


        /// <summary>
        /// Konvertuje WGS84 súradnice na JTSK
        /// </summary>
        public static MapPoint ConvertWgsToGrid(double latitude, double longitude, string targetProjection)
        {
            // Degrees are formatted to DMS text and parsed back by the converter, so precision is
            // limited to the three decimal places of seconds that FormatDms writes.
            var prsResult = OrthophotoWgsToPrsConverter.ConvertWgsToPrs(StringTable.CmI(),
                FormatDms(latitude),
                FormatDms(longitude),
                0
            );

            // The converted latitude and longitude are projected with targetProjection, which is
            // passed through unchanged.
            var jtskResult = OrthophotoGeoToGridConverter.ConvertToGrid(StringTable.CmI(),
                prsResult.DecimalLatitude,
                prsResult.DecimalLongitude,
                targetProjection
            );

            // jtskResult.Easting = Y (západná-východná), jtskResult.Northing = X (severná-južná)
            return new MapPoint(jtskResult.Easting, jtskResult.Northing);
        }



        public static string FormatDms(double decimalDegrees)
        {
            // Degrees and minutes come from flooring the absolute value, and a sign prefix is
            // added only for negative input. For 48.7575, minutesDecimal is about 45.45, minutes
            // 45 and seconds about 27.000, giving 48°45'27.000".
            var absoluteValue = Math.Abs(decimalDegrees);
            var degrees = (int)Math.Floor(absoluteValue);

            var minutesDecimal = (absoluteValue - degrees) * 60.0;
            var minutes = (int)Math.Floor(minutesDecimal);

            var secondsDecimal = (minutesDecimal - minutes) * 60.0;

            var sign = decimalDegrees < 0 ? StringTable.BBk(): string.Empty;
            // Invariant formatting keeps '.' as the decimal separator, which the converter's
            // invariant-culture double.Parse expects.
            return FormattableString.Invariant($"{sign}{degrees}°{minutes}'{secondsDecimal:F3}\"");
        }
    }
}
