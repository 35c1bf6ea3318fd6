/*
 * Renders GNSS survey scenarios as fixed-size SVG report images and writes one file per scenario.
 * ExportScenarioReports walks the sample factory's scenarios. For each one it asks the factory for
 * a project and the card, timeline, diagram, map and baseline data derived from it, then hands
 * everything to BuildReportDocument. That method appends markup to a single StringBuilder in
 * painter's order, calling one renderer per panel at hard-coded coordinates. The renderers share
 * helpers that scale coordinates into panel boxes, choose status colors, format numbers with
 * invariant culture and XML-escape text.
 */
namespace BaselineProcessing;

using System.Globalization;
using System.Security;
using System.Text;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services;

public sealed class GnssReportWriter
{
    /// <summary>
    /// One factory instance serves every export call; each scenario's data is rebuilt from it
    /// inside the loop rather than cached here.
    /// </summary>
    private readonly GnssSampleFactory sampleFactory = new();

    public IReadOnlyList<string> ExportScenarioReports(string outputDirectory)
    {
        // Validation runs before any disk work, so a blank or whitespace-only path throws without
        // creating anything.
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException("л…јмқҳн•  GNSS н”„лЎңнҶ нҸ¬мһ… мәЎмІҳ м ҖмһҘ нҸҙлҚ”к°Җ м—ҶмҠөлӢҲлӢӨ.", nameof(outputDirectory));
        }

        // CreateDirectory does nothing when the folder already exists, so repeated exports reuse
        // it and overwrite same-named files.
        Directory.CreateDirectory(outputDirectory);

        var written = new List<string>();

        foreach (var scenario in sampleFactory.GetVisualPrototypeScenarios())
        {
            var project = sampleFactory.CreateProjectForScenario(scenario.Id);
            var occupationRows = sampleFactory.BuildOccupationTimeline(project);
            var diagramNodes = sampleFactory.BuildNetworkDiagramNodes(project);
            var diagramEdges = sampleFactory.BuildNetworkDiagramEdges(project);
            var mapStations = sampleFactory.BuildMapStationPoints(project);
            var mapBaselines = sampleFactory.BuildMapBaselineLines(project);
            var dashboardCards = sampleFactory.BuildDashboardCards(project);
            // Every collection passed here comes from the same project instance, so station names
            // in edges and baselines can be matched against node and map names.
            var svg = BuildReportDocument(
                scenario,
                project,
                dashboardCards,
                occupationRows,
                diagramNodes,
                diagramEdges,
                mapStations,
                mapBaselines);
            // The file name is prefix + scenario Id + extension; two scenarios sharing an Id would
            // write to the same path, and the later one wins.
            var path = Path.Combine(outputDirectory, GnssPrototypeVisualContracts.SvgCapturePrefix + scenario.Id + GnssPrototypeVisualContracts.SvgCaptureExtension);
            // Encoding.UTF8 writes a byte order mark before the markup and keeps the non-ASCII
            // labels intact.
            File.WriteAllText(path, svg, Encoding.UTF8);
            written.Add(path);
        }

        // Paths are returned in the order the factory listed the scenarios, one per scenario
        // written.
        return written;
    }

    /// <summary>
    /// Builds one complete SVG string without touching disk, so a single scenario can be rendered
    /// on its own. Layout is absolute on a 1280x960 canvas.
    /// </summary>
    public string BuildReportDocument(
        GnssVisualPrototypeScenario scenario,
        GnssProject project,
        IReadOnlyList<GnssDashboardCard> cards,
        IReadOnlyList<GnssOccupationTimelineRow> occupationRows,
        IReadOnlyList<GnssNetworkDiagramNode> diagramNodes,
        IReadOnlyList<GnssNetworkDiagramEdge> diagramEdges,
        IReadOnlyList<GnssMapStationPoint> mapStations,
        IReadOnlyList<GnssMapBaselineLine> mapBaselines)
    {
        var sb = new StringBuilder();
        // The canvas size is fixed; panel coordinates below are tuned to it and do not scale if
        // these numbers change.
        sb.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1280\" height=\"960\" viewBox=\"0 0 1280 960\">");
        // The background rect is emitted first because SVG paints in document order; anything
        // appended earlier would be hidden.
        sb.AppendLine("<rect x=\"0\" y=\"0\" width=\"1280\" height=\"960\" fill=\"#f5f7fb\" />");
        sb.AppendLine("<text x=\"28\" y=\"42\" font-family=\"Arial\" font-size=\"24\" font-weight=\"700\" fill=\"#17345f\">GNSS н”„лЎңнҶ нҸ¬мһ… л№„мЈјм–ј мәЎмІҳ</text>");
        sb.AppendLine($"<text x=\"28\" y=\"70\" font-family=\"Arial\" font-size=\"14\" fill=\"#374151\">{Escape(scenario.Name)} / н”„лЎңм қнҠё {Escape(project.Location)}</text>");

        // Vertical layout: cards at y 92 (80 high), map at 190 to 440, timeline and diagram side
        // by side at 468 to 740, table at 768 to 908, footer at 944. The diagram's x of 656 is 28
        // + 596 + a 32-pixel gap.
        RenderCards(sb, cards, 28, 92, 1224);
        RenderMap(sb, mapStations, mapBaselines, 28, 190, 1224, 250);
        RenderTimeline(sb, occupationRows, 28, 468, 596, 272);
        RenderDiagram(sb, diagramNodes, diagramEdges, 656, 468, 596, 272);
        RenderBaselineTable(sb, project.Baselines, 28, 768, 1224, 140);

        // The scenario description is escaped like every other caller-supplied string, so an
        // ampersand or angle bracket cannot break the XML.
        sb.AppendLine($"<text x=\"28\" y=\"944\" font-family=\"Arial\" font-size=\"12\" fill=\"#6b7280\">мӢңлӮҳлҰ¬мҳӨ мқҳлҸ„: {Escape(scenario.Description)}</text>");
        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Lays cards out left to right in equal slots sized for six per row, with no wrapping.
    /// </summary>
    private static void RenderCards(StringBuilder sb, IReadOnlyList<GnssDashboardCard> cards, double x, double y, double width)
    {
        const double gap = 8;
        // Five gaps sit between six cards. With width 1224 and gap 8 this gives (1224 - 40) / 6 =
        // 197.333 per card.
        var cardWidth = (width - (gap * 5)) / 6;
        for (var index = 0; index < cards.Count; index++)
        {
            var card = cards[index];
            // Card index 2 starts at 28 + 2 * (197.333 + 8) = 438.667; cards past the sixth
            // continue rightward at the same stride.
            var cardX = x + (index * (cardWidth + gap));
            sb.AppendLine($"<rect x=\"{F(cardX)}\" y=\"{F(y)}\" width=\"{F(cardWidth)}\" height=\"80\" rx=\"4\" fill=\"#ffffff\" stroke=\"#b7c3d7\" />");
            sb.AppendLine($"<text x=\"{F(cardX + 12)}\" y=\"{F(y + 22)}\" font-family=\"Arial\" font-size=\"12\" fill=\"#4b5563\">{Escape(card.Title)}</text>");
            sb.AppendLine($"<text x=\"{F(cardX + 12)}\" y=\"{F(y + 47)}\" font-family=\"Arial\" font-size=\"19\" font-weight=\"700\" fill=\"#172033\">{Escape(card.Value)}</text>");
            sb.AppendLine($"<text x=\"{F(cardX + 12)}\" y=\"{F(y + 64)}\" font-family=\"Arial\" font-size=\"11\" fill=\"#6b7280\">{Escape(card.Detail)}</text>");
        }
    }

    /// <summary>
    /// Draws one row per occupation on a shared time axis that starts and ends on whole hours. Bar
    /// positions are proportional to elapsed seconds from the first tick.
    /// </summary>
    private static void RenderTimeline(
        StringBuilder sb,
        IReadOnlyList<GnssOccupationTimelineRow> rows,
        double x,
        double y,
        double width,
        double height)
    {
        sb.AppendLine($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(width)}\" height=\"{F(height)}\" rx=\"6\" fill=\"#ffffff\" stroke=\"#cbd5e1\" />");
        sb.AppendLine($"<text x=\"{F(x + 12)}\" y=\"{F(y + 24)}\" font-family=\"Arial\" font-size=\"16\" font-weight=\"700\" fill=\"#172033\">кҙҖмёЎ нғҖмһ„лқјмқё</text>");
        // The frame and title are still drawn for an empty list; returning here avoids calling Min
        // and Max on an empty sequence, which would throw.
        if (rows.Count == 0)
        {
            return;
        }

        // Example: rows spanning 09:20 to 11:05 give first = 09:00 and last = 12:00, so the axis
        // covers 10800 seconds.
        var first = WholeHour(rows.Min(row => row.StartTime));
        var last = CeilingHour(rows.Max(row => row.EndTime));
        const double labelWidth = 118;
        var trackX = x + labelWidth;
        var trackY = y + 44;
        // The track takes what is left after the 118-pixel label column and an 18-pixel right
        // margin; at width 596 that is 460.
        var trackWidth = width - labelWidth - 18;
        const double rowHeight = 38;
        // The floor of one second prevents division by zero when first equals last, for example
        // when every row starts and ends at the same whole hour.
        var seconds = Math.Max(1, (last - first).TotalSeconds);

        for (var time = first; time <= last; time = time.AddHours(1))
        {
            // In the 09:00 to 12:00 example the 10:00 tick lands at trackX + 3600 / 10800 * 460 =
            // trackX + 153.333.
            var tickX = trackX + (((time - first).TotalSeconds / seconds) * trackWidth);
            sb.AppendLine($"<line x1=\"{F(tickX)}\" y1=\"{F(trackY - 18)}\" x2=\"{F(tickX)}\" y2=\"{F(y + height - 16)}\" stroke=\"#edf2f7\" />");
            sb.AppendLine($"<text x=\"{F(tickX + 3)}\" y=\"{F(trackY - 24)}\" font-family=\"Arial\" font-size=\"11\" fill=\"#6b7280\">{time:HH'h'}</text>");
        }

        // Rows are stacked 38 pixels apart in list order; nothing here sorts them.
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var rowY = trackY + (index * rowHeight);
            var color = StatusColor(row);
            sb.AppendLine($"<line x1=\"{F(x + 10)}\" y1=\"{F(rowY + rowHeight)}\" x2=\"{F(x + width - 10)}\" y2=\"{F(rowY + rowHeight)}\" stroke=\"#edf2f7\" />");

            // Known control stations get a square marker; every other station gets a circle in the
            // same status color.
            sb.AppendLine(!row.IsKnownControl
                ? $"<circle cx=\"{F(x + 19)}\" cy=\"{F(rowY + 19)}\" r=\"6\" fill=\"{color}\" />"
                : $"<rect x=\"{F(x + 14)}\" y=\"{F(rowY + 14)}\" width=\"10\" height=\"10\" fill=\"{color}\" />");
            sb.AppendLine($"<text x=\"{F(x + 32)}\" y=\"{F(rowY + 17)}\" font-family=\"Arial\" font-size=\"11\" font-weight=\"700\" fill=\"#172033\">{Escape(row.StationName)}</text>");
            sb.AppendLine($"<text x=\"{F(x + 32)}\" y=\"{F(rowY + 32)}\" font-family=\"Arial\" font-size=\"9\" fill=\"#6b7280\">{Escape(row.StationType)}</text>");

            var barX = trackX + (((row.StartTime - first).TotalSeconds / seconds) * trackWidth);
            // Bar width is the scaled end minus the scaled start. For 09:20 to 11:05 that is
            // 319.444 - 51.111 = 268.333. A five-pixel minimum keeps very short occupations
            // visible.
            var barWidth = Math.Max(5, (((row.EndTime - first).TotalSeconds / seconds) * trackWidth) - (((row.StartTime - first).TotalSeconds / seconds) * trackWidth));
            sb.AppendLine($"<rect x=\"{F(barX)}\" y=\"{F(rowY + 13)}\" width=\"{F(barWidth)}\" height=\"14\" fill=\"{color}\" />");
            // The duration label sits after the bar but is clamped to 58 pixels inside the panel's
            // right edge, so long bars do not push it outside the frame.
            sb.AppendLine($"<text x=\"{F(Math.Min(barX + barWidth + 6, x + width - 58))}\" y=\"{F(rowY + 25)}\" font-family=\"Arial\" font-size=\"11\" fill=\"#374151\">{Escape(DurationText(row.DurationSeconds))}</text>");
        }
    }

    /// <summary>
    /// Draws the network diagram by scaling each node's X and Y into the panel. Edges are drawn
    /// first and nodes second, so node markers paint over the line ends.
    /// </summary>
    private static void RenderDiagram(
        StringBuilder sb,
        IReadOnlyList<GnssNetworkDiagramNode> nodes,
        IReadOnlyList<GnssNetworkDiagramEdge> edges,
        double x,
        double y,
        double width,
        double height)
    {
        sb.AppendLine($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(width)}\" height=\"{F(height)}\" rx=\"6\" fill=\"#ffffff\" stroke=\"#cbd5e1\" />");
        sb.AppendLine($"<text x=\"{F(x + 12)}\" y=\"{F(y + 24)}\" font-family=\"Arial\" font-size=\"16\" font-weight=\"700\" fill=\"#172033\">м„ л¶„ м—°кІ° лҸ„мӢқ</text>");
        // Returning on no nodes also skips the Min and Max calls in CreateNodePositions, which
        // cannot run on an empty list.
        if (nodes.Count == 0)
        {
            return;
        }

        var nodePositions = CreateNodePositions(nodes, x + 48, y + 52, width - 116, height - 88);
        foreach (var edge in edges)
        {
            // An edge is drawn only when both end names resolve to a positioned node; the lookup
            // ignores case, and unmatched edges are silently dropped.
            if (!nodePositions.TryGetValue(edge.FromStationName, out var from) || !nodePositions.TryGetValue(edge.ToStationName, out var to))
            {
                continue;
            }

            var color = StatusColor(edge.SolutionStatus);
            sb.AppendLine($"<line x1=\"{F(from.X)}\" y1=\"{F(from.Y)}\" x2=\"{F(to.X)}\" y2=\"{F(to.Y)}\" stroke=\"{color}\" stroke-width=\"3\" />");
            var midX = (from.X + to.X) / 2.0;
            var midY = (from.Y + to.Y) / 2.0;
            // A 60x24 label box is centered on the edge midpoint and outlined in the edge's status
            // color. The distance is printed with two decimals.
            sb.AppendLine($"<rect x=\"{F(midX - 30)}\" y=\"{F(midY - 13)}\" width=\"60\" height=\"24\" rx=\"3\" fill=\"#f8fafc\" stroke=\"{color}\" />");
            sb.AppendLine($"<text x=\"{F(midX - 22)}\" y=\"{F(midY + 2)}\" font-family=\"Arial\" font-size=\"10\" fill=\"#374151\">{edge.DistanceMeters:0.00} m</text>");
        }

        foreach (var node in nodes)
        {
            if (!nodePositions.TryGetValue(node.StationName, out var point))
            {
                continue;
            }

            // Green marks known controls or nodes whose coordinate status contains the marker
            // substring; everything else is amber. The branches below reuse the same test to pick
            // the shape.
            var color = node.IsKnownControl || node.CoordinateStatus.Contains("нҷ•м •", StringComparison.OrdinalIgnoreCase) ? "#1f9d6b" : "#b7791f";
            if (node.IsKnownControl)
            {
                sb.AppendLine($"<rect x=\"{F(point.X - 8)}\" y=\"{F(point.Y - 8)}\" width=\"16\" height=\"16\" fill=\"{color}\" stroke=\"#172033\" />");
            }
            else if (node.CoordinateStatus.Contains("нҷ•м •", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine($"<circle cx=\"{F(point.X)}\" cy=\"{F(point.Y)}\" r=\"13\" fill=\"none\" stroke=\"#1f9d6b\" />");
                sb.AppendLine($"<circle cx=\"{F(point.X)}\" cy=\"{F(point.Y)}\" r=\"9\" fill=\"{color}\" stroke=\"#172033\" />");
            }
            else
            {
                sb.AppendLine($"<circle cx=\"{F(point.X)}\" cy=\"{F(point.Y)}\" r=\"9\" fill=\"{color}\" stroke=\"#172033\" />");
            }

            sb.AppendLine($"<text x=\"{F(point.X + 13)}\" y=\"{F(point.Y - 8)}\" font-family=\"Arial\" font-size=\"11\" font-weight=\"700\" fill=\"#172033\">{Escape(node.StationName)}</text>");
            sb.AppendLine($"<text x=\"{F(point.X + 13)}\" y=\"{F(point.Y + 7)}\" font-family=\"Arial\" font-size=\"9\" fill=\"#6b7280\">{Escape(node.StationType)}</text>");
        }
    }

    /// <summary>
    /// Draws station positions from easting and northing in a gridded box. It uses the same
    /// edge-then-marker order and marker shapes as the diagram, but scales real coordinates instead
    /// of diagram coordinates.
    /// </summary>
    private static void RenderMap(
        StringBuilder sb,
        IReadOnlyList<GnssMapStationPoint> stations,
        IReadOnlyList<GnssMapBaselineLine> baselines,
        double x,
        double y,
        double width,
        double height)
    {
        sb.AppendLine($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(width)}\" height=\"{F(height)}\" rx=\"6\" fill=\"#ffffff\" stroke=\"#cbd5e1\" />");
        sb.AppendLine($"<text x=\"{F(x + 12)}\" y=\"{F(y + 24)}\" font-family=\"Arial\" font-size=\"16\" font-weight=\"700\" fill=\"#172033\">м§ҖлҸ„нҳ• кё°мӨҖм җ л¶„нҸ¬</text>");
        sb.AppendLine($"<text x=\"{F(x + width - 300)}\" y=\"{F(y + 24)}\" font-family=\"Arial\" font-size=\"11\" fill=\"#6b7280\">мўҢмғҒм Ҳ кё°мӨҖ н‘ңмӢң, мўҢн‘ңл¶Җмһ¬лҠ” м„ нғқлҗң мң„м№ҳм—җм„ң л¶„лҰ¬ кҙҖлҰ¬</text>");
        if (stations.Count == 0)
        {
            return;
        }

        var mapX = x + 18;
        var mapY = y + 42;
        var mapWidth = width - 36;
        var mapHeight = height - 64;
        sb.AppendLine($"<rect x=\"{F(mapX)}\" y=\"{F(mapY)}\" width=\"{F(mapWidth)}\" height=\"{F(mapHeight)}\" fill=\"#fbfdff\" stroke=\"#d7dde8\" />");
        // Loop indices 1 to 5 draw the five interior lines on each axis, dividing the box into a
        // 6x6 grid without redrawing the border.
        for (var i = 1; i < 6; i++)
        {
            var gridX = mapX + ((mapWidth * i) / 6.0);
            var gridY = mapY + ((mapHeight * i) / 6.0);
            sb.AppendLine($"<line x1=\"{F(gridX)}\" y1=\"{F(mapY)}\" x2=\"{F(gridX)}\" y2=\"{F(mapY + mapHeight)}\" stroke=\"#edf2f7\" />");
            sb.AppendLine($"<line x1=\"{F(mapX)}\" y1=\"{F(gridY)}\" x2=\"{F(mapX + mapWidth)}\" y2=\"{F(gridY)}\" stroke=\"#edf2f7\" />");
        }

        // Stations are inset 52 pixels from the left and 76 from the right, which leaves room for
        // name labels drawn 13 pixels right of each marker. At the report's size the stations span
        // x from 98 to 1158.
        var positions = CreateMapPositions(stations, mapX + 52, mapY + 24, mapWidth - 128, mapHeight - 56);
        foreach (var baseline in baselines)
        {
            if (!positions.TryGetValue(baseline.FromStationName, out var from) || !positions.TryGetValue(baseline.ToStationName, out var to))
            {
                continue;
            }

            var color = StatusColor(baseline.SolutionStatus);
            sb.AppendLine($"<line x1=\"{F(from.X)}\" y1=\"{F(from.Y)}\" x2=\"{F(to.X)}\" y2=\"{F(to.Y)}\" stroke=\"{color}\" stroke-width=\"3\" />");
            var midX = (from.X + to.X) / 2.0;
            var midY = (from.Y + to.Y) / 2.0;
            sb.AppendLine($"<rect x=\"{F(midX - 30)}\" y=\"{F(midY - 13)}\" width=\"60\" height=\"24\" rx=\"3\" fill=\"#f8fafc\" stroke=\"{color}\" />");
            sb.AppendLine($"<text x=\"{F(midX - 22)}\" y=\"{F(midY + 2)}\" font-family=\"Arial\" font-size=\"10\" fill=\"#374151\">{baseline.DistanceMeters:0.00} m</text>");
        }

        foreach (var station in stations)
        {
            if (!positions.TryGetValue(station.StationName, out var point))
            {
                continue;
            }

            var color = station.IsKnownControl || station.CoordinateStatus.Contains("нҷ•м •", StringComparison.OrdinalIgnoreCase) ? "#1f9d6b" : "#b7791f";
            if (station.IsKnownControl)
            {
                sb.AppendLine($"<rect x=\"{F(point.X - 8)}\" y=\"{F(point.Y - 8)}\" width=\"16\" height=\"16\" fill=\"{color}\" stroke=\"#172033\" />");
            }
            else if (station.CoordinateStatus.Contains("нҷ•м •", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine($"<circle cx=\"{F(point.X)}\" cy=\"{F(point.Y)}\" r=\"13\" fill=\"none\" stroke=\"#1f9d6b\" />");
                sb.AppendLine($"<circle cx=\"{F(point.X)}\" cy=\"{F(point.Y)}\" r=\"9\" fill=\"{color}\" stroke=\"#172033\" />");
            }
            else
            {
                sb.AppendLine($"<circle cx=\"{F(point.X)}\" cy=\"{F(point.Y)}\" r=\"9\" fill=\"{color}\" stroke=\"#172033\" />");
            }

            sb.AppendLine($"<text x=\"{F(point.X + 13)}\" y=\"{F(point.Y - 8)}\" font-family=\"Arial\" font-size=\"11\" font-weight=\"700\" fill=\"#172033\">{Escape(station.StationName)}</text>");
            sb.AppendLine($"<text x=\"{F(point.X + 13)}\" y=\"{F(point.Y + 7)}\" font-family=\"Arial\" font-size=\"9\" fill=\"#6b7280\">{Escape(station.StationType)}</text>");
        }
    }

    /// <summary>
    /// Writes one text row per baseline under eight fixed headers, advancing x by the matching
    /// column width. The headers, widths and values arrays must keep the same length and order.
    /// </summary>
    private static void RenderBaselineTable(
        StringBuilder sb,
        IReadOnlyList<GnssBaseline> baselines,
        double x,
        double y,
        double width,
        double height)
    {
        sb.AppendLine($"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(width)}\" height=\"{F(height)}\" rx=\"6\" fill=\"#ffffff\" stroke=\"#cbd5e1\" />");
        sb.AppendLine($"<text x=\"{F(x + 12)}\" y=\"{F(y + 24)}\" font-family=\"Arial\" font-size=\"16\" font-weight=\"700\" fill=\"#172033\">Baseline results</text>");
        var headers = new[] { "мӢңмһ‘м җ", "мў…лЈҢм җ", "кұ°лҰ¬", "м җмң  мӢңк°„", "кІ°кіј", "RMS", "Ratio", "мң„м„ұ мҲҳ" };
        // The column widths sum to 750, so the columns use only part of the 1224-wide panel.
        var columnWidths = new double[] { 80, 90, 110, 110, 90, 90, 80, 100 };
        var startX = x + 14;
        var headerY = y + 48;

        var nextX = startX;
        for (var index = 0; index < headers.Length; index++)
        {
            sb.AppendLine($"<text x=\"{F(nextX)}\" y=\"{F(headerY)}\" font-family=\"Arial\" font-size=\"12\" fill=\"#4b5563\">{Escape(headers[index])}</text>");
            nextX += columnWidths[index];
        }

        for (var rowIndex = 0; rowIndex < baselines.Count; rowIndex++)
        {
            var baseline = baselines[rowIndex];
            // The first data row sits 25 pixels below the headers and each later row 26 pixels
            // lower. Each row's divider is drawn 16 pixels above its text baseline.
            var rowY = headerY + 25 + (rowIndex * 26);
            sb.AppendLine($"<line x1=\"{F(startX)}\" y1=\"{F(rowY - 16)}\" x2=\"{F(x + width - 14)}\" y2=\"{F(rowY - 16)}\" stroke=\"#edf2f7\" />");
            // Each cell prefers the attached result's value and falls back to the baseline's own
            // field when Result is null or that result field is null. Duration falls back further,
            // to the overlap seconds and then to 0.
            string[] values =
            {
                baseline.FromStationName,
                baseline.ToStationName,
                $"{baseline.Result?.BaselineLength ?? baseline.BaselineLength:0.000} m",
                DurationText(baseline.Result?.OccupationDurationSeconds ?? baseline.OverlapDurationSeconds ?? 0),
                baseline.Result?.SolutionStatus ?? baseline.SolutionType,
                $"{baseline.Result?.Rms ?? baseline.Rms:0.000}",
                $"{baseline.Result?.Ratio ?? baseline.Ratio:0.0}",
                $"{baseline.Result?.SatelliteCount ?? baseline.SatellitesUsed}",
            };

            var cellX = startX;
            for (var index = 0; index < values.Length; index++)
            {
                sb.AppendLine($"<text x=\"{F(cellX)}\" y=\"{F(rowY)}\" font-family=\"Arial\" font-size=\"11\" fill=\"#172033\">{Escape(values[index])}</text>");
                cellX += columnWidths[index];
            }
        }
    }

    /// <summary>
    /// Maps survey coordinates linearly into the box, flipping the vertical axis so larger
    /// northings appear higher in SVG space, where y grows downward.
    /// </summary>
    private static Dictionary<string, (double X, double Y)> CreateMapPositions(
        IReadOnlyList<GnssMapStationPoint> stations,
        double x,
        double y,
        double width,
        double height)
    {
        var minX = stations.Min(node => node.Easting);
        var maxX = stations.Max(node => node.Easting);
        var minY = stations.Min(node => node.Northing);
        var maxY = stations.Max(node => node.Northing);
        // A span floor of 1 avoids division by zero. A single station, or stations sharing one
        // easting, land on the box's left edge; equal northings land on its bottom edge.
        var xSpan = Math.Max(1, maxX - minX);
        var ySpan = Math.Max(1, maxY - minY);
        // Keys ignore case to match the baseline lookups. Two stations whose names differ only by
        // case share one entry, and the last one processed keeps it.
        var result = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);

        foreach (var station in stations)
        {
            // Example: eastings 1000 to 1500 with width 1060 put a station at easting 1250 at x +
            // 530.
            var px = x + ((station.Easting - minX) / xSpan * width);
            var py = y + height - (((station.Northing - minY) / ySpan) * height);
            result[station.StationName] = (px, py);
        }

        return result;
    }

    /// <summary>
    /// Same scaling and flip as CreateMapPositions, applied to the diagram's own X and Y values
    /// instead of easting and northing.
    /// </summary>
    private static Dictionary<string, (double X, double Y)> CreateNodePositions(
        IReadOnlyList<GnssNetworkDiagramNode> nodes,
        double x,
        double y,
        double width,
        double height)
    {
        var minX = nodes.Min(node => node.X);
        var maxX = nodes.Max(node => node.X);
        var minY = nodes.Min(node => node.Y);
        var maxY = nodes.Max(node => node.Y);
        var xSpan = Math.Max(1, maxX - minX);
        var ySpan = Math.Max(1, maxY - minY);
        var result = new Dictionary<string, (double X, double Y)>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in nodes)
        {
            var px = x + ((node.X - minX) / xSpan * width);
            var py = y + height - (((node.Y - minY) / ySpan) * height);
            result[node.StationName] = (px, py);
        }

        return result;
    }

    /// <summary>
    /// Known control rows are green regardless of overlap status. Otherwise the first marker
    /// substring gives amber, the second gives blue, and anything else gives gray. If both
    /// substrings appear, the first test wins.
    /// </summary>
    private static string StatusColor(GnssOccupationTimelineRow row)
    {
        if (row.IsKnownControl)
        {
            return "#1f9d6b";
        }

        return row.OverlapStatus.Contains("л¶Ҳ", StringComparison.OrdinalIgnoreCase)
            ? "#b7791f"
            : row.OverlapStatus.Contains("м¶©л¶„", StringComparison.OrdinalIgnoreCase)
                ? "#2f6fce"
                : "#6b7280";
    }

    /// <summary>
    /// Matches solution types case-insensitively: FLOAT is amber, SINGLE is gray, and FIXED or any
    /// unrecognized text is blue.
    /// </summary>
    private static string StatusColor(string status)
    {
        return status switch
        {
            var value when value.Equals("FLOAT", StringComparison.OrdinalIgnoreCase) => "#b7791f",
            var value when value.Equals("FIXED", StringComparison.OrdinalIgnoreCase) => "#2f6fce",
            var value when value.Equals("SINGLE", StringComparison.OrdinalIgnoreCase) => "#6b7280",
            _ => "#2f6fce",
        };
    }

    /// <summary>
    /// Negative seconds clamp to zero. The hh specifier prints only the hours within a day, so 3725
    /// seconds shows 01:02:05 and 90000 seconds shows 01:00:00.
    /// </summary>
    private static string DurationText(double seconds)
    {
        return TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Drops minutes, seconds and sub-second ticks while keeping the original offset, so axis ticks
    /// stay in the data's own time zone.
    /// </summary>
    private static DateTimeOffset WholeHour(DateTimeOffset value)
    {
        return new DateTimeOffset(value.Year, value.Month, value.Day, value.Hour, 0, 0, value.Offset);
    }

    private static DateTimeOffset CeilingHour(DateTimeOffset value)
    {
        var whole = WholeHour(value);
        // Exact hours are returned unchanged, so 11:00 stays 11:00 while 11:05 becomes 12:00.
        return whole == value ? whole : whole.AddHours(1);
    }

    private static string Escape(string value)
    {
        // SecurityElement.Escape replaces the five XML-special characters with entities. A null
        // input becomes an empty string, so a missing name renders as blank text.
        return SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;
    }

    private static string F(double value)
    {
        // Uses invariant culture so the decimal separator is always a period in SVG attributes. It
        // keeps up to three decimals and drops trailing zeros: 197.3333 becomes 197.333, and 10.0
        // becomes 10.
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
