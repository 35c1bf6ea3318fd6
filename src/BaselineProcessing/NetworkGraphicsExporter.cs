/*
 * Renders a GNSS project's stations, enabled baselines and adjustment error ellipses onto a fixed
 * 1280 by 820 canvas. It saves three variants, each as a PNG raster and a one-page PDF, into the
 * project's graphics folder. ExportAsync builds the six file paths, calls ExportPng once per
 * variant with different flags, then records the paths on the project. ExportPng runs Draw twice,
 * once on a bitmap and once on a PDF page. Draw maps station coordinates into the panel with
 * BuildStationPointDictionary and shares that name-to-point map with the baseline, ellipse and
 * station painters.
 */
using Localization;
using Platform;
using SkiaSharp;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

public sealed class NetworkGraphicsExporter
{
    /// <summary>
    /// Every pixel position below, such as the viewport inset and the empty-ellipse message, is
    /// worked out from these two sizes. The PNG and the PDF page use the same size.
    /// </summary>
    private const int WidthPixels = 1280;
    private const int HeightPixels = 820;

    public async Task<GnssNetworkGraphicsExportResult> ExportAsync(GnssProject project, CancellationToken cancellationToken = default)
    {
        var graphicsDirectory = LayerNames.Ensure(project).GraphicsFolder;
        // Each file name is the sanitised project name plus a suffix from StringTable, so all six
        // outputs share one stem.
        var baseName = SanitizeFileName(project.ProjectName);
        var result = new GnssNetworkGraphicsExportResult
        {
            NetworkPlotPngPath = Path.Combine(graphicsDirectory, baseName + StringTable.eEo()),
            NetworkPlotPdfPath = Path.Combine(graphicsDirectory, baseName + StringTable.eEP()),
            BaselineMapPngPath = Path.Combine(graphicsDirectory, baseName + StringTable.eEp()),
            BaselineMapPdfPath = Path.Combine(graphicsDirectory, baseName + StringTable.eEQ()),
            ErrorEllipsePngPath = Path.Combine(graphicsDirectory, baseName + StringTable.eEq()),
            ErrorEllipsePdfPath = Path.Combine(graphicsDirectory, baseName + StringTable.eER())
        };

        // The three calls differ only in title, subtitle and flags: the network plot shows both
        // layers, the baseline map shows vectors only and the ellipse plot shows ellipses only.
        ExportPng(project, result.NetworkPlotPngPath, result.NetworkPlotPdfPath, StringTable.cyG(), StringTable.eEr(), showBaselines: true, showEllipses: true);
        ExportPng(project, result.BaselineMapPngPath, result.BaselineMapPdfPath, StringTable.cyH(), StringTable.eES(), showBaselines: true, showEllipses: false);
        ExportPng(project, result.ErrorEllipsePngPath, result.ErrorEllipsePdfPath, StringTable.cyI(), StringTable.eEs(), showBaselines: false, showEllipses: true);
        // This checks cancellation only after all six files are written. If the token is cancelled
        // it throws here, so the files stay on disk but the project's Last* paths are left
        // unchanged.
        await Task.CompletedTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The paths are stored only once every write has succeeded. An IO exception in ExportPng
        // leaves the previous values in place.
        project.LastNetworkPlotPngPath = result.NetworkPlotPngPath;
        project.LastNetworkPlotPdfPath = result.NetworkPlotPdfPath;
        project.LastBaselineMapPngPath = result.BaselineMapPngPath;
        project.LastBaselineMapPdfPath = result.BaselineMapPdfPath;
        project.LastErrorEllipsePngPath = result.ErrorEllipsePngPath;
        project.LastErrorEllipsePdfPath = result.ErrorEllipsePdfPath;
        return result;
    }

    private static void ExportPng(
        GnssProject project,
        string pngPath,
        string pdfPath,
        string title,
        string subtitle,
        bool showBaselines,
        bool showEllipses)
    {
        using (var bitmap = new SKBitmap(WidthPixels, HeightPixels))
        using (var canvas = new SKCanvas(bitmap))
        {
            // The bitmap pixels must be complete before SKImage.FromBitmap snapshots them for
            // encoding.
            Draw(canvas, project, title, subtitle, showBaselines, showEllipses);
            using var image = SKImage.FromBitmap(bitmap);
            using (var encoded = image.Encode(SKEncodedImageFormat.Png, 96))
            using (var stream = File.Create(pngPath))
            {
                encoded.SaveTo(stream);
            }

            using var pdfStream = File.Create(pdfPath);
            using var document = SKDocument.CreatePdf(pdfStream);
            // The PDF page is drawn again with the same drawing calls rather than embedding the
            // bitmap, so its shapes and text keep the page's own drawing form.
            Draw(document.BeginPage(WidthPixels, HeightPixels), project, title, subtitle, showBaselines, showEllipses);
            document.EndPage();
            // Close finalises the PDF into pdfStream. The using declarations then dispose the
            // document before the stream, in reverse order of declaration.
            document.Close();
        }
    }

    private static void Draw(SKCanvas canvas, GnssProject project, string title, string subtitle, bool showBaselines, bool showEllipses)
    {
        canvas.Clear(Color(StringTable.cXa()));
        using var titlePaint = TextPaint(StringTable.cXB(), 30, true);
        using var subtitlePaint = TextPaint(StringTable.cXb(), 15, false);
        using var metadataPaint = TextPaint(StringTable.cXC(), 13, false);
        using var panelPaint = new SKPaint { Color = Color(StringTable.cXc()), IsAntialias = true };
        using var borderPaint = new SKPaint { Color = Color(StringTable.cXD(), SKColors.Black), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f };

        canvas.DrawText(title, 36, 48, titlePaint);
        canvas.DrawText(subtitle, 36, 76, subtitlePaint);
        canvas.DrawText(StringTable.cXd() + project.ProjectName, 36, 102, metadataPaint);
        canvas.DrawText($"{StringTable.cXE()}{project.LastQcSummary?.OverallStatus ?? StringTable.cWk()}{StringTable.cXe()}{project.AdjustmentResult?.Summary ?? StringTable.cXF()}", 36, 124, metadataPaint);

        // The panel is inset 36 px at the sides, 154 px at the top to leave room for the four
        // header lines, and 72 px at the bottom. That gives 36,154 to 1244,748, which is 1208 by
        // 594 px.
        var viewport = new SKRect(36, 154, WidthPixels - 36, HeightPixels - 72);
        canvas.DrawRoundRect(viewport, 6, 6, panelPaint);
        canvas.DrawRoundRect(viewport, 6, 6, borderPaint);
        DrawGrid(canvas, viewport);

        // Layer order matters: grid, then baselines, then ellipses, then station symbols on top so
        // vectors never cover them, and the legend last.
        var points = BuildPoints(project);
        var stationDictionary = BuildStationPointDictionary(points, viewport);

        if (showBaselines)
        {
            // Disabled baselines are dropped before drawing.
            DrawBaselines(canvas, project.Baselines.Where(baseline => baseline.IsEnabled).ToList(), stationDictionary);
        }

        if (showEllipses)
        {
            DrawEllipses(canvas, project.AdjustmentResult?.ErrorEllipses ?? [], stationDictionary);
        }

        DrawStations(canvas, points, stationDictionary);
        DrawLegend(canvas, viewport, showBaselines, showEllipses);
    }

    private static void DrawGrid(SKCanvas canvas, SKRect viewport)
    {
        using var gridPaint = StrokePaint(StringTable.cXD(), 1);
        for (var index = 1; index < 6; index++)
        {
            // Dividing each axis into sixths draws five interior lines per direction. For example,
            // index 3 gives x = 36 + 1208 * 3 / 6 = 640.
            var x = viewport.Left + viewport.Width * index / 6;
            var y = viewport.Top + viewport.Height * index / 6;
            canvas.DrawLine(x, viewport.Top, x, viewport.Bottom, gridPaint);
            canvas.DrawLine(viewport.Left, y, viewport.Right, y, gridPaint);
        }
    }

    private static void DrawBaselines(SKCanvas canvas, IReadOnlyList<GnssBaseline> baselines, IReadOnlyDictionary<string, SKPoint> points)
    {
        using var labelPaint = TextPaint(StringTable.cXB(), 12, false);
        using var labelBackgroundPaint = FillPaint(StringTable.cXf());

        foreach (var baseline in baselines)
        {
            // A baseline is skipped when either end station has no plotted position, for example a
            // station filtered out in BuildPoints.
            if (!points.TryGetValue(baseline.FromStationName, out var from) || !points.TryGetValue(baseline.ToStationName, out var to))
            {
                continue;
            }

            // The colour comes from the processed result's status when a result exists, otherwise
            // from the baseline's own SolutionType.
            using var paint = StrokePaint(GetVectorColor(baseline.Result?.SolutionStatus ?? baseline.SolutionType), 3);
            canvas.DrawLine(from, to, paint);

            // The processed length is preferred over the stored one. With neither, the line is
            // drawn without a label.
            var length = baseline.Result?.BaselineLength ?? baseline.BaselineLength;
            if (length is null)
            {
                continue;
            }

            var midpointX = (from.X + to.X) / 2;
            var midpointY = (from.Y + to.Y) / 2;
            var label = length.Value.ToString() + StringTable.Cxk();
            // The label box is 68 px wide and 21 px tall, centred horizontally on the midpoint and
            // sitting just above it. The text starts 7 px in from the box's left edge.
            var background = new SKRect(midpointX - 34, midpointY - 18, midpointX + 34, midpointY + 3);
            canvas.DrawRoundRect(background, 3, 3, labelBackgroundPaint);
            canvas.DrawText(label, background.Left + 7, background.Bottom - 6, labelPaint);
        }
    }

    private static void DrawEllipses(SKCanvas canvas, IReadOnlyList<GnssErrorEllipse> ellipses, IReadOnlyDictionary<string, SKPoint> points)
    {
        using var ellipsePaint = StrokePaint(StringTable.cXG(), 2);
        using var emptyTextPaint = TextPaint(StringTable.cXC(), 14, false);
        var drawn = 0;

        foreach (var ellipse in ellipses)
        {
            if (!points.TryGetValue(ellipse.StationName, out var point))
            {
                continue;
            }

            // Metres are scaled by 18 px and then clamped so ellipses stay visible but bounded. A
            // 2 m semi-major axis gives 36 px, 0.1 m gives 1.8, which is raised to 12, and 10 m
            // gives 180, which is capped at 90.
            var scale = 18;
            var semiMajor = (float)Math.Clamp(ellipse.SemiMajorMeters * scale, 12, 90);
            var semiMinor = (float)Math.Clamp(ellipse.SemiMinorMeters * scale, 8, 65);
            // Save and Restore keep the rotation about the station from carrying over to later
            // ellipses, stations and the legend.
            canvas.Save();
            canvas.RotateDegrees((float)ellipse.RotationDegrees, point.X, point.Y);
            canvas.DrawOval(new SKRect(point.X - semiMajor, point.Y - semiMinor, point.X + semiMajor, point.Y + semiMinor), ellipsePaint);
            canvas.Restore();
            drawn++;
        }

        if (drawn == 0)
        {
            // When no ellipse matched a plotted station, including when the list is empty, a
            // message is drawn near the panel's lower left instead, at y = 820 − 104 = 716.
            canvas.DrawText(StringTable.cXg(), 58, HeightPixels - 104, emptyTextPaint);
        }
    }

    private static void DrawStations(SKCanvas canvas, IReadOnlyList<PlotStation> points, IReadOnlyDictionary<string, SKPoint> pointDictionary)
    {
        using var namePaint = TextPaint(StringTable.cXB(), 15, true);
        using var statusPaint = TextPaint(StringTable.cXb(), 11, false);
        using var outlinePaint = StrokePaint(StringTable.cXB(), 1.5f);

        foreach (var point in points)
        {
            if (!pointDictionary.TryGetValue(point.Name, out var drawingPoint))
            {
                continue;
            }

            // Known control stations are drawn as filled 20 px rounded squares and others as 10
            // px-radius circles, with matching fills reused by DrawLegend.
            using var fillPaint = FillPaint(point.IsKnownControl ? StringTable.cXG() : StringTable.cXH());
            if (point.IsKnownControl)
            {
                canvas.DrawRoundRect(new SKRect(drawingPoint.X - 10, drawingPoint.Y - 10, drawingPoint.X + 10, drawingPoint.Y + 10), 2, 2, fillPaint);
                canvas.DrawRoundRect(new SKRect(drawingPoint.X - 10, drawingPoint.Y - 10, drawingPoint.X + 10, drawingPoint.Y + 10), 2, 2, outlinePaint);
            }
            else
            {
                canvas.DrawCircle(drawingPoint, 10, fillPaint);
                canvas.DrawCircle(drawingPoint, 10, outlinePaint);
            }

            canvas.DrawText(point.Name, drawingPoint.X + 15, drawingPoint.Y - 7, namePaint);
            canvas.DrawText(point.Status, drawingPoint.X + 15, drawingPoint.Y + 10, statusPaint);
        }
    }

    private static void DrawLegend(SKCanvas canvas, SKRect viewport, bool showBaselines, bool showEllipses)
    {
        using var paint = TextPaint(StringTable.cXb(), 12, false);
        using var knownHatchPaint = FillPaint(StringTable.cXG());
        using var newHatchPaint = FillPaint(StringTable.cXH());
        // Legend items sit at fixed offsets along one row 24 px above the panel bottom. A hidden
        // layer leaves its slot empty rather than shifting later items left.
        var left = viewport.Left + 18;
        var bottom = viewport.Bottom - 24;

        canvas.DrawRect(new SKRect(left, bottom - 10, left + 12, bottom + 2), knownHatchPaint);
        canvas.DrawText(StringTable.cXh(), left + 18, bottom, paint);
        canvas.DrawCircle(left + 130, bottom - 4, 6, newHatchPaint);
        canvas.DrawText(StringTable.cXI(), left + 144, bottom, paint);

        if (showBaselines)
        {
            using var vectorPaint = StrokePaint(StringTable.cXH(), 3);
            canvas.DrawLine(left + 322, bottom - 5, left + 354, bottom - 5, vectorPaint);
            canvas.DrawText(StringTable.cXi(), left + 362, bottom, paint);
        }

        if (showEllipses)
        {
            using var ellipsePaint = StrokePaint(StringTable.cXG(), 2);
            canvas.DrawOval(new SKRect(left + 486, bottom - 13, left + 522, bottom + 5), ellipsePaint);
            canvas.DrawText(StringTable.cXJ(), left + 532, bottom, paint);
        }
    }

    private static IReadOnlyList<PlotStation> BuildPoints(GnssProject project)
    {
        // ToDictionary throws when two stations share a name ignoring case. This lookup is used
        // only to carry the IsKnownControl flag onto adjusted stations.
        var dictionary = project.Stations.ToDictionary(item => item.StationName, StringComparer.OrdinalIgnoreCase);
        // Adjusted coordinates are used whenever the adjustment holds at least one station.
        // Otherwise the project's station list is plotted directly.
        if (project.AdjustmentResult?.Stations.Count > 0)
        {
            return project.AdjustmentResult.Stations
                .Select(item => new PlotStation(
                    item.StationName,
                    item.Easting,
                    item.Northing,
                    string.IsNullOrWhiteSpace(item.Status) ? StringTable.cuD() : item.Status,
                    (dictionary.TryGetValue(item.StationName, out var station) && station.IsKnownControl) || item.Status.Contains(StringTable.cud(), StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        return project.Stations
            .Where(item => item.Use && (item.CadEasting.HasValue || item.Longitude.HasValue) && (item.CadNorthing.HasValue || item.Latitude.HasValue))
            .Select(item => new PlotStation(item.StationName, item.CadEasting ?? item.Longitude!.Value, item.CadNorthing ?? item.Latitude!.Value, item.CoordinateStatus, item.IsKnownControl))
            .ToList();
    }

    private static Dictionary<string, SKPoint> BuildStationPointDictionary(IReadOnlyList<PlotStation> points, SKRect viewport)
    {
        var dictionary = new Dictionary<string, SKPoint>(StringComparer.OrdinalIgnoreCase);
        // With no points the map is empty, so every later painter skips all items by lookup
        // failure.
        if (points.Count == 0)
        {
            return dictionary;
        }

        var minX = points.Min(point => point.X);
        var maxX = points.Max(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxY = points.Max(point => point.Y);
        // Each range is floored at 1 so a single station, or stations in a straight line, never
        // divide by zero. A lone station then lands at the lower-left plotting corner.
        var xRange = Math.Max(1, maxX - minX);
        var yRange = Math.Max(1, maxY - minY);
        // The plot area is inset within the viewport. With the 1208 by 594 viewport it is left
        // 108, top 212, width 1044 and height 468, which leaves room for labels and the legend.
        var left = viewport.Left + 72;
        var top = viewport.Top + 58;
        var width = viewport.Width - 164;
        var height = viewport.Height - 126;

        foreach (var point in points)
        {
            // The two axes are stretched independently to fill the area. Y is flipped so larger Y
            // appears higher. For example, with X from 1000 to 1200, X = 1100 maps to 108 + 0.5 *
            // 1044 = 630. With Y from 500 to 600, Y = 600 maps to 212.
            var x = left + (float)((point.X - minX) / xRange * width);
            var y = top + height - (float)((point.Y - minY) / yRange * height);
            // When names repeat ignoring case, the later station overwrites the earlier position.
            dictionary[point.Name] = new SKPoint(x, y);
        }

        return dictionary;
    }

    /// <summary>
    /// These helpers differ by intent: a colour alone gives fill, a colour and width give stroke,
    /// and a colour, size and weight give text.
    /// </summary>
    private static SKPaint FillPaint(string color)
    {
        return new SKPaint { Color = Color(color), IsAntialias = true, Style = SKPaintStyle.Fill };
    }

    private static SKPaint StrokePaint(string color, float strokeWidth)
    {
        return new SKPaint { Color = Color(color, SKColors.Black), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = strokeWidth };
    }

    private static SKPaint TextPaint(string color, float textSize, bool bold)
    {
        return new SKPaint
        {
            Color = Color(color, SKColors.Black),
            IsAntialias = true,
            Typeface = FontManager.Shared.GetTypeface(StringTable.Be(), bold ? StringTable.biI() : StringTable.biJ()),
            TextSize = textSize
        };
    }

    private static SKColor Color(string value, SKColor fallback = default)
    {
        // An unparseable string returns the fallback. Fill paints use the default SKColor, whose
        // value is zero, while stroke and text fall back to black.
        return SKColor.TryParse(value, out SKColor color) ? color : fallback;
    }

    private static string GetVectorColor(string solutionStatus)
    {
        // Statuses are matched against three StringTable values ignoring case. Any other status
        // uses a fallback colour.
        if (solutionStatus.Equals(StringTable.Wm(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.cXH();
        }

        if (solutionStatus.Equals(StringTable.agl(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.cXK();
        }

        if (solutionStatus.Equals(StringTable.cwA(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.cXj();
        }

        return StringTable.cXC();
    }

    private static string SanitizeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            // Each character that is invalid in a file name on the current platform becomes '_'.
            // For example, "A/B" becomes "A_B".
            value = value.Replace(invalid, '_');
        }

        // Only an empty or whitespace-only result is replaced by a StringTable default. A name
        // that was all invalid characters stays as underscores.
        return string.IsNullOrWhiteSpace(value) ? StringTable.cXk() : value;
    }

    /// <summary>
    /// X and Y hold projected or CAD coordinates, or longitude and latitude when those are missing,
    /// in whatever units BuildPoints took them from.
    /// </summary>
    private sealed record PlotStation(string Name, double X, double Y, string Status, bool IsKnownControl);
}
