/*
 * Exports setout points from a CAD drawing to a CSV file. Export checks the options, asks
 * BuildPoints for the matching circles, and writes their prebuilt CSV lines through a temporary
 * file. Each failure, including any exception while writing, comes back as a failure result with a
 * Japanese message instead of being thrown. BuildPoints picks circles whose extended data carries
 * an integer point number, applies the optional inclusive range, rounds the coordinates and sorts
 * by point number.
 */
using System.Globalization;
using System.IO;
using CadImport;
using ScAperture = GalriNor.App.CAD.Entities.ScCircle;
using ScPoint = GalriNor.App.CAD.Entities.ScPoint;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Survey
{
    public sealed record SetoutPointsExportOptions(
        ExportSetoutPointsMode Mode,
        int StartPoint,
        int EndPoint,
        string OutputFilePath,
        int DecimalPlaces);
}

namespace App.LotAdjustment
{
    public sealed record SetoutPointRecord(int PointNumber, ScPoint Point);

    public readonly record struct SetoutLayout(double CircleRadius, double TextHeight);

    public sealed class LabelSettings
    {
        public const string BlockName = "SetoutPoint";
        public const string CustomDataApplicationName = "SeltaNoCustomData";

        public SetoutPointsExportResult Export(CadDrawing document, SetoutPointsExportOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.OutputFilePath))
                return SetoutPointsExportResult.Failure("出力先ファイルが指定されていません。", "");

            // Only Range mode checks the bounds; equal start and end are allowed and select a
            // single point number.
            if (options.Mode == ExportSetoutPointsMode.Range && options.EndPoint < options.StartPoint)
                return SetoutPointsExportResult.Failure("終点点番には起点点番以上の値を指定してください。", "");

            var points = BuildPoints(document, options);
            // An empty selection, whether no circle matches or the range matches none, is reported
            // as a failure and no file is written.
            if (points.Count == 0)
            {
                var range = options.Mode == ExportSetoutPointsMode.Range
                    ? $" ({options.StartPoint}～{options.EndPoint}"
                    : string.Empty;

                return SetoutPointsExportResult.Failure($"出力対象の SetoutPoint 図形がありません{range})。", "");
            }

            try
            {
                WriteCsvAtomically(options.OutputFilePath, points.Select(point => point.CsvLine));
                return new SetoutPointsExportResult(
                    true,
                    $"CSV を出力しました: {options.OutputFilePath}",
                    options.OutputFilePath,
                    points);
            }
            catch (Exception ex)
            {
                return SetoutPointsExportResult.Failure($"CSV 出力に失敗しました: {ex.Message}", options.OutputFilePath);
            }
        }

        public IReadOnlyList<CsvPoint> BuildPoints(CadDrawing document, SetoutPointsExportOptions options)
        {
            // Places are clamped to 0..8, so 12 becomes 8 and -1 becomes 0. With 3 places,
            // 12.34567 rounds to 12.346 and the format string F3 prints 12.346.
            var digits = Math.Clamp(options.DecimalPlaces, 0, 8);
            var format = "F" + digits.ToString(CultureInfo.InvariantCulture);

            var source = new List<(int Pn, double X, double Y)>();
            // Membership is decided by the layer name, compared without regard to case.
            foreach (var circle in document.Entities.OfType<ScAperture>()
                         .Where(c => c.LayerName.Equals(BlockName, StringComparison.OrdinalIgnoreCase)))
            {
                // Extract point number from XData code 1071
                if (!TryReadPointNumber(circle.XData, out var pointNumber))
                    continue;

                // Apply range filter
                if (options.Mode == ExportSetoutPointsMode.Range &&
                    (pointNumber < options.StartPoint || pointNumber > options.EndPoint))
                    continue;

                // Use circle center as coordinates
                var x = Math.Round(circle.Center.PreciseY, digits);
                var y = Math.Round(circle.Center.PreciseX, digits);
                // The tuple's X holds the center's Y and its Y holds the center's X, so each CSV
                // line lists Y before X.
                source.Add((pointNumber, x, y));
            }

            // Sort by point number
            return [.. source
                .OrderBy(point => point.Pn)
                .Select(point => new CsvPoint(
                    point.Pn,
                    point.X,
                    point.Y,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0},{1},{2},0.000,A,E,,,\"\"",
                        point.Pn,
                        point.X.ToString(format, CultureInfo.InvariantCulture),
                        point.Y.ToString(format, CultureInfo.InvariantCulture))))];
        }

        private static bool TryReadPointNumber(GalriNor.App.CAD.Models.CadXData xData, out int pointNumber)
        {
            pointNumber = 0;

            // A blank application name is accepted; any other name must equal the primary
            // application name, ignoring case.
            if (!string.IsNullOrWhiteSpace(xData.ApplicationName) &&
                !xData.ApplicationName.Equals(GalriNor.App.CAD.Services.CadFormatConstants.PrimaryAppName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only the first item with code 1071 and an integer value counts; any later ones are
            // ignored.
            var item = xData.Items.FirstOrDefault(i => i.Code == 1071 && i.IntegerValue.HasValue);
            if (item?.IntegerValue is int value)
            {
                pointNumber = value;
                return true;
            }

            return false;
        }

        private static void WriteCsvAtomically(string outputFilePath, IEnumerable<string> lines)
        {
            var directory = Path.GetDirectoryName(outputFilePath);
            // A bare file name has no directory part, so nothing is created.
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            var tempFile = outputFilePath + ".tmp";
            // The lines go out as UTF-8 without a byte order mark, into a sibling file with .tmp
            // appended, so the target is replaced only after every line has been written.
            File.WriteAllLines(tempFile, lines, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            // The existing file is deleted first because File.Move as called here does not
            // overwrite.
            if (File.Exists(outputFilePath))
                File.Delete(outputFilePath);

            File.Move(tempFile, outputFilePath);
        }
    }
}
