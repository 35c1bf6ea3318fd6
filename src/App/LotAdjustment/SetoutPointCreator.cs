/*
 * Builds the drawing entities for survey setting-out. Each numbered point marker is a circle on
 * the setout layer, carrying its number as integer XData, plus a centred text label. The
 * coordinate table is grid lines plus centred text on a separate layer. Sizes come from sidecar
 * metadata: ReadTableSize and ReadErrorClass turn stored strings into a base size and a decimal
 * count, and ResolveMarkerSize can swap in user overrides. BuildSetoutPoint and
 * BuildSetoutPointEntities only return entities, while the Add methods, BuildSetoutTable and
 * CreateStakePoints commit theirs through AddEntitiesWithUndo. CreateStakePoints collects
 * vertices, skips positions already marked and numbers the rest after the highest stored code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CadImport;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.TextFont;

namespace App.LotAdjustment
{
    /// <summary>
    ///     Point setting-out drawing helpers: setout layers, numbered point markers and the
    ///     coordinate setting-out table.
    /// </summary>
    public sealed class SetoutPointCreator
    {
        public const string OperationName = "CreateSetoutPoints";
        public const string SourceFilePath = "C:\\Seltano_shared\\SeltaNo\\SetoutPointsCreate.cs";
        /// <summary>
        /// Marker circles are recognised by this layer name, compared case-insensitively, both when
        /// finding already-marked positions and when finding the highest used point code.
        /// </summary>
        public const string PointLayerName = "SetoutPoint";
        /// <summary>
        /// Every table grid line and table text is placed on this layer, so it can be styled or
        /// hidden apart from the markers.
        /// </summary>
        public const string CoordinateTableName = "TableCoordinates";

        /// <summary>
        ///     Establishes the setout point and coordinate table layers and stores the table flag.
        /// </summary>
        public void AddLayers(CadDrawing document, CadNodSidecarData? nodData = null)
        {
            ArgumentNullException.ThrowIfNull(document);

            // EnsureLayer is called for both layers on every run, so repeated calls from
            // CreateStakePoints rely on it tolerating a layer that already exists.
            document.Layers.EnsureLayer(new CadLayer(PointLayerName, "Red", "Continuous", 0f));
            document.Layers.EnsureLayer(new CadLayer(CoordinateTableName, "Red", "Continuous", 0f));

            if (nodData is not null)
            {
                nodData.KeyValueData["CreateSetoutPointTable"] = new[] { CadStandardXData.ApplicationName };
            }
        }

        /// <summary>
        ///     Reads the workbook table size convention:
        ///     TableScale * LabelScale / 1000.
        /// </summary>
        public double ReadTableSize(CadNodSidecarData? nodData)
        {
            IReadOnlyDictionary<string, string> values = SidecarStore.CollectStringValues(nodData, StringTable.pl());
            // A missing key yields an empty string, which fails to parse and falls back to the
            // default. With both defaults the size is 1000 * 2 / 1000 = 2.0, and TableScale 500
            // with LabelScale 2.5 gives 1.25.
            double tableScale = ParseDouble(GetValue(values, CadNodMetadata.TableScale), 1000.0);
            double labelScale = ParseDouble(GetValue(values, CadNodMetadata.LabelScale), 2.0);
            return (tableScale * labelScale) / 1000.0;
        }

        /// <summary>
        ///     Reads the error class used by the setting-out table. Missing metadata keeps the
        ///     two-decimal behaviour.
        /// </summary>
        public int ReadErrorClass(CadNodSidecarData? nodData)
        {
            IReadOnlyDictionary<string, string> values = SidecarStore.CollectStringValues(nodData, StringTable.pl());
            // The result later becomes the numeric format "F" plus this value, so the fallback of
            // 2 prints coordinates with two decimals.
            return ParseInt(GetValue(values, CadNodMetadata.ErrorClass), 2);
        }

        /// <summary>
        /// Turns the base table size into a marker radius and text height. With no overrides,
        /// tableSize 2 gives a diameter of 2, so radius 1, and text height 1; a circle override of
        /// 3 gives radius 1.5. An override is honoured only when its mode is Override and its value
        /// is positive, otherwise the table-derived value is used.
        /// </summary>
        public static SetoutLayout ResolveMarkerSize(double tableSize, SetoutMarkerSizeSettings? markerSize)
        {
            markerSize ??= SetoutMarkerSizeSettings.PlotScaleDefaults;
            double circleDiameter = markerSize.CircleDiameterMode == SetoutMarkerSizeMode.Override && markerSize.CircleDiameterOverride > 0
                ? markerSize.CircleDiameterOverride
                : tableSize;
            double textSize = markerSize.TextSizeMode == SetoutMarkerSizeMode.Override && markerSize.TextSizeOverride > 0
                ? markerSize.TextSizeOverride
                : tableSize / 2.0;

            return new SetoutLayout(circleDiameter / 2.0, textSize);
        }

        /// <summary>
        ///     Adds one circle with XData point code and its visible code label to the supplied
        ///     drawing document.
        /// </summary>
        public IReadOnlyList<ScEntity> AddSetoutPoint(
            CadDrawing document,
            ScPoint point,
            int pointCode,
            double size,
            string commandRef = "Create setout point")
        {
            IReadOnlyList<ScEntity> entities = BuildSetoutPoint(point, pointCode, size);
            return document.AddEntitiesWithUndo(entities, commandRef);
        }

        public IReadOnlyList<ScEntity> AddSetoutPointWithMarker(
            CadDrawing document,
            ScPoint point,
            int pointCode,
            SetoutLayout metrics,
            string commandRef = "Create setout point")
        {
            IReadOnlyList<ScEntity> entities = BuildSetoutPointEntities(point, pointCode, metrics);
            return document.AddEntitiesWithUndo(entities, commandRef);
        }

        /// <summary>
        /// Uses one size for both parts: size 2 gives circle radius 1 and text height 1, so the
        /// label is as tall as the circle's radius.
        /// </summary>
        public IReadOnlyList<ScEntity> BuildSetoutPoint(ScPoint point, int pointCode, double size)
        {
            return BuildSetoutPointEntities(
                point,
                pointCode,
                new SetoutLayout(size / 2.0, size / 2.0));
        }

        public IReadOnlyList<ScEntity> BuildSetoutPointEntities(
            ScPoint point,
            int pointCode,
            SetoutLayout metrics)
        {
            // The radius and text height pass through ResolveMarkerRadius, so a zero, negative,
            // NaN or infinite metric still produces a visible entity of 0.001 units instead of a
            // degenerate one.
            float circleRadius = ResolveMarkerRadius(metrics.CircleRadius);
            var circle = new ScCircle(
                point,
                circleRadius,
                PointLayerName,
                "ByLayer",
                "Continuous",
                0);
            // The point number is stored as integer XData under the standard application name;
            // GetNextStakeNumber reads it back from integer group codes to continue the numbering.
            CadXData xData = new CadXData
            {
                ApplicationName = CadStandardXData.ApplicationName,
                Items = new List<CadXDataItem>
                {
                    CadXDataItem.FromLongInteger(pointCode),
                },
            };
            circle.SetXData(xData);

            float textHeight = ResolveMarkerRadius(metrics.TextHeight);
            var text = new ScDText(
                point,
                pointCode.ToString(CultureInfo.InvariantCulture),
                textHeight,
                PointLayerName,
                "Red",
                "Continuous",
                0,
                null);
            text.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
            // The circle always comes before its label, so callers can rely on exactly two
            // entities per marker.
            return new ArrayReadOnlyList<ScEntity>(new ScEntity[] { circle, text });
        }

        /// <summary>
        ///     Adds the coordinate setting-out table as grid lines and centred text.
        /// </summary>
        public IReadOnlyList<ScEntity> BuildSetoutTable(
            CadDrawing document,
            IReadOnlyList<SetoutPointRecord> rows,
            ScPoint originPoint,
            double tableSize,
            int errorClass)
        {
            // With no rows, nothing is drawn and the document is not touched, so no empty undo
            // step is recorded.
            if (rows.Count == 0)
            {
                return Array.Empty<ScEntity>();
            }

            // All dimensions scale with tableSize. For tableSize 2, rows are 4 high and the three
            // columns are 20, 30 and 30 wide, 80 in total.
            double rowHeight = 2.0 * tableSize;
            var columnWidths = new[] { 10.0 * tableSize, 15.0 * tableSize, 15.0 * tableSize };
            // One extra row is counted for the header line, so three records give a grid four rows
            // tall.
            int rowCount = rows.Count + 1;

            var entities = new List<ScEntity>();
            AddTableLines(entities, originPoint, rowCount, columnWidths, rowHeight);
            AddHeaderText(entities, originPoint, columnWidths, rowHeight, tableSize);
            AddCoordinateRows(
                entities,
                rows,
                originPoint,
                columnWidths,
                rowHeight,
                tableSize,
                errorClass);

            // Grid, header and row text are committed together, so a single undo removes the whole
            // table.
            return document.AddEntitiesWithUndo(entities, "Create setout point table");
        }

        /// <summary>
        ///     Adds one marker for each distinct vertex of the supplied lines and polylines that is
        ///     not already marked, numbered from the given starting number or the next free one.
        /// </summary>
        /// <returns>The number of markers added.</returns>
        public int CreateStakePoints(
            CadDrawing document,
            CadNodSidecarData? nodData,
            IEnumerable<ScEntity> chainEntities,
            int? outputStartingPointNumber = null,
            string commandRef = "Create stake points",
            SetoutMarkerSizeSettings? markerSize = null)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(nodData);
            ArgumentNullException.ThrowIfNull(chainEntities);

            // Entities other than lines and polylines contribute no points. Vertices shared by
            // joined segments appear more than once here and are filtered by the dedup set below.
            IReadOnlyList<ScPoint> chainPoints = chainEntities
                .SelectMany(ReferencePoints)
                .ToList();
            // Returning before AddLayers means an empty selection leaves the drawing and sidecar
            // unchanged.
            if (chainPoints.Count == 0)
            {
                return 0;
            }

            AddLayers(document, nodData);
            SetoutLayout metrics = ResolveMarkerSize(ReadTableSize(nodData), markerSize);
            // Seeding the set with the centres of existing setout circles means a vertex that is
            // already marked is skipped, not marked twice. Matching is on quantised coordinates,
            // not exact doubles.
            var seenPoints = new HashSet<(long X, long Y)>(
                document.Entities
                    .OfType<ScCircle>()
                    .Where(static entity => entity.LayerName.Equals(PointLayerName, StringComparison.OrdinalIgnoreCase))
                    .Select(entity => QuantiseForDedup(entity.Center)));
            // An explicit starting number is used as given, without checking it against codes
            // already in the drawing. Otherwise numbering continues after the highest stored code.
            int nextPointNumber = outputStartingPointNumber
                ?? GetNextStakeNumber(document);
            var entities = new List<ScEntity>();
            foreach (ScPoint chainPoint in chainPoints)
            {
                // HashSet.Add returns false for a position already seen, either from an existing
                // marker or from an earlier vertex in this run, so only the first occurrence gets
                // a number.
                if (!seenPoints.Add(QuantiseForDedup(chainPoint)))
                {
                    continue;
                }

                entities.AddRange(BuildSetoutPointEntities(chainPoint, nextPointNumber, metrics));
                nextPointNumber++;
            }

            if (entities.Count == 0)
            {
                return 0;
            }

            document.AddEntitiesWithUndo(entities, commandRef);
            // Each marker contributes exactly two entities, circle and label, so halving the count
            // gives the number of markers added.
            return entities.Count / 2;
        }

        /// <summary>
        ///     Gets the number after the highest point code stored on existing setout circles.
        /// </summary>
        public static int GetNextStakeNumber(CadDrawing document)
        {
            int maximumOutputCode = 0;
            foreach (ScCircle circle in document.Entities
                         .OfType<ScCircle>()
                         .Where(entity => entity.LayerName.Equals(PointLayerName, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (CadXDataItem item in circle.XData.Items)
                {
                    // Only integer XData items are considered; items with other codes or without
                    // an integer value are ignored. Codes 3 and 7 on existing circles give 8, and
                    // no setout circles gives 1.
                    if (item.Code is >= 1070 and <= 1071 && item.IntegerValue is { } code)
                    {
                        maximumOutputCode = Math.Max(maximumOutputCode, code);
                    }
                }
            }

            return maximumOutputCode + 1;
        }

        private static IEnumerable<ScPoint> ReferencePoints(ScEntity entity)
        {
            if (entity is ScLine line)
            {
                yield return line.Start;
                yield return line.End;
                // Ends the iterator so a line yields exactly its two endpoints.
                yield break;
            }

            if (entity is ScPolyline polyline)
            {
                foreach (ScPoint point in polyline.Vertices)
                {
                    yield return point;
                }
            }
        }

        /// <summary>
        /// Snaps coordinates to a grid of 0.001 drawing units for equality tests. For example, X
        /// values 100.0001 and 100.0004 both round to 100000 and count as the same position, while
        /// 100.0006 rounds to 100001.
        /// </summary>
        private static (long X, long Y) QuantiseForDedup(ScPoint point, double scale = 0.001)
        {
            return (
                (long)Math.Round(point.PreciseX / scale),
                (long)Math.Round(point.PreciseY / scale));
        }

        private static void AddTableLines(
            List<ScEntity> entities,
            ScPoint origin,
            int rowCount,
            IReadOnlyList<double> columnWidths,
            double rowHeight)
        {
            double totalWidth = columnWidths.Sum();
            // The loop runs to rowCount inclusive, so there is one more horizontal line than rows,
            // closing the top and bottom edges. Four rows give five lines.
            for (int row = 0; row <= rowCount; row++)
            {
                double y = origin.PreciseY - row * rowHeight;
                entities.Add(CreateLine(
                    new ScPoint(origin.PreciseX, y, 0),
                    new ScPoint(origin.PreciseX + totalWidth, y, 0)));
            }

            double x = 0.0;
            // Likewise there is one more vertical line than columns. The width is added only
            // before the last line, which keeps the index within columnWidths. With widths 20, 30
            // and 30, the lines sit at offsets 0, 20, 50 and 80.
            for (int column = 0; column <= columnWidths.Count; column++)
            {
                double xPosition = origin.PreciseX + x;
                entities.Add(CreateLine(
                    new ScPoint(xPosition, origin.PreciseY, 0),
                    new ScPoint(xPosition, origin.PreciseY - rowCount * rowHeight, 0)));

                if (column < columnWidths.Count)
                {
                    x += columnWidths[column];
                }
            }
        }

        private static void AddHeaderText(
            List<ScEntity> entities,
            ScPoint origin,
            IReadOnlyList<double> columnWidths,
            double rowHeight,
            double textHeight)
        {
            string[] headers =
            {
                StringTable.VW(),
                StringTable.hZ(),
                StringTable.hz(),
            };

            for (int column = 0; column < headers.Length; column++)
            {
                // Each header is centred in its column: the widths of earlier columns plus half
                // its own. With widths 20, 30 and 30, the centres fall at 10, 35 and 65 from the
                // origin.
                double x = origin.PreciseX + columnWidths.Take(column).Sum() + columnWidths[column] / 2.0;
                double y = origin.PreciseY - rowHeight / 2.0;
                entities.Add(CreateText(headers[column], new ScPoint(x, y, 0), textHeight));
            }
        }

        private static void AddCoordinateRows(
            List<ScEntity> entities,
            IReadOnlyList<SetoutPointRecord> rows,
            ScPoint origin,
            IReadOnlyList<double> columnWidths,
            double rowHeight,
            double textHeight,
            int errorClass)
        {
            // Builds a fixed-point format from the error class. Class 2 gives "F2", so 1234.5
            // prints as "1234.50"; invariant culture keeps the decimal point independent of the
            // user's locale.
            string valueFormat = "F" + errorClass.ToString(CultureInfo.InvariantCulture);
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                SetoutPointRecord row = rows[rowIndex];
                // Row index 0 is the first row below the header, so its centre is one and a half
                // row heights below the origin; with row height 4 that is 6 below.
                double rowCentre = origin.PreciseY - (rowIndex + 1.5) * rowHeight;
                double column1 = origin.PreciseX + columnWidths[0] / 2.0;
                double column2 = origin.PreciseX + columnWidths[0] + columnWidths[1] / 2.0;
                double column3 = origin.PreciseX + columnWidths[0] + columnWidths[1] + columnWidths[2] / 2.0;

                entities.Add(CreateText(row.PointNumber.ToString(CultureInfo.InvariantCulture), new ScPoint(column1, rowCentre, 0), textHeight));
                // The middle column shows the Y coordinate and the right column shows X, matching
                // the order of the three headers added by AddHeaderText.
                entities.Add(CreateText(row.Point.PreciseY.ToString(valueFormat, CultureInfo.InvariantCulture), new ScPoint(column2, rowCentre, 0), textHeight));
                entities.Add(CreateText(row.Point.PreciseX.ToString(valueFormat, CultureInfo.InvariantCulture), new ScPoint(column3, rowCentre, 0), textHeight));
            }
        }

        private static ScLine CreateLine(ScPoint start, ScPoint end)
        {
            return new ScLine(start, end, CoordinateTableName, "ByLayer", "Continuous", 0);
        }

        private static ScDText CreateText(string text, ScPoint center, double height)
        {
            // The table text height equals tableSize, half the row height, and goes through the
            // same clamp as the markers so a bad size cannot yield a zero or non-finite height.
            var entity = new ScDText(center, text, ResolveMarkerRadius(height), CoordinateTableName, "ByLayer", "Continuous", 0, null);
            entity.SetJustification(TextHorizontalJustification.Center, TextVerticalJustification.Middle);
            return entity;
        }

        private static float ResolveMarkerRadius(double radius)
        {
            // The check is made after conversion to float, so a double too large for float becomes
            // infinite and also falls back to 0.001.
            return float.IsFinite((float)radius) && radius > 0
                ? (float)radius
                : 0.001f;
        }

        private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
        {
            // Returns an empty string for a missing key, which the parse helpers below treat as
            // unparsable, so their fallback applies.
            return values.TryGetValue(key, out string? value) ? value : string.Empty;
        }

        private static double ParseDouble(string value, double fallback)
        {
            // Parsing uses invariant culture, so values are read the same way whatever the
            // machine's locale.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                ? parsed
                : fallback;
        }

        private static int ParseInt(string value, int fallback)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : fallback;
        }
    }
}
