/*
 * Writes a GNSS project's reports into the project's report root folder: an HTML report with
 * network figures, a plain-text summary, a baseline CSV, an adjustment JSON file and a one-page
 * PDF. Control files and graphics are written through the other exporters it calls.
 * ExportReportAsync runs the whole set in a fixed order, and the public single-format methods can
 * also be called alone. Each writer here names its file from the sanitized project name plus a
 * fixed suffix, overwrites any earlier file of that name, and stores the written path back on the
 * project. The HTML and text builders read the same project state and format numbers through the
 * shared Format helper.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Core;
using Localization;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

/// <summary>
/// Has no fields; each call creates its own collaborator exporters and reporters.
/// </summary>
public sealed class GnssReportExporter
{
    /// <summary>
    /// Runs every export for one project in sequence and gathers the paths into one result. Each
    /// step is awaited before the next starts. An exception or a cancellation therefore stops the
    /// run, and files written by earlier steps stay on disk.
    /// </summary>
    public async Task<GnssReportExportResult> ExportReportAsync(
        GnssProject project,
        CancellationToken cancellationToken = default)
    {
        // Called first, and its return value is discarded. Whatever it changes on project is in
        // place before the reports below read project.LastQcSummary.
        new GnssQcReporter().BuildQcSummary(project);
        // Graphics are exported once here, and the same result feeds both the HTML figure
        // references and the image paths in the returned result.
        var graphicsResult = await new NetworkGraphicsExporter().ExportAsync(project, cancellationToken);
        var controlExporter = new GnssExporter();
        // Both control exports share one GnssExporter instance. Only the JSON export's return
        // value is kept in the result.
        await controlExporter.ExportControlFilesAsync(project, cancellationToken);
        var controlJson = await controlExporter.ExportControlJsonAsync(project, cancellationToken);
        // The HTML and text reports read the same project state. The PDF at the end builds its own
        // shorter text through BuildProgressText.
        var html = await ExportHtmlAsync(project, graphicsResult, cancellationToken);
        var text = await ExportSummaryTextAsync(project, cancellationToken);
        var baselineCsv = await ExportBaselineCsvAsync(project, cancellationToken);
        var adjustmentJson = await ExportAdjustmentJsonAsync(project, cancellationToken);
        var pdf = await ExportPdfReportAsync(project, cancellationToken);

        // HTML, text, CSV, JSON and PDF paths come from this class's writers; the image paths are
        // copied straight from the graphics result.
        return new GnssReportExportResult
        {
            HtmlPath = html,
            TextPath = text,
            BaselineCsvPath = baselineCsv,
            AdjustmentJsonPath = adjustmentJson,
            PdfPath = pdf,
            ControlJsonPath = controlJson,
            NetworkPlotPngPath = graphicsResult.NetworkPlotPngPath,
            NetworkPlotPdfPath = graphicsResult.NetworkPlotPdfPath,
            BaselineMapPngPath = graphicsResult.BaselineMapPngPath,
            BaselineMapPdfPath = graphicsResult.BaselineMapPdfPath,
            ErrorEllipsePngPath = graphicsResult.ErrorEllipsePngPath,
            ErrorEllipsePdfPath = graphicsResult.ErrorEllipsePdfPath
        };
    }

    /// <summary>
    /// Performs the full ExportReportAsync run, including every other file, and hands back just the
    /// HTML and text paths.
    /// </summary>
    public async Task<(string HtmlPath, string TextPath)> ExportReportPathsAsync(GnssProject project, CancellationToken cancellationToken = default)
    {
        var result = await ExportReportAsync(project, cancellationToken);
        return (result.HtmlPath, result.TextPath);
    }

    /// <summary>
    /// Regenerates the graphics and rewrites only the HTML report. The QC summary is not rebuilt
    /// here, so the QC section shows whatever project.LastQcSummary already holds.
    /// </summary>
    public async Task<string> ExportGraphicsReportAsync(GnssProject project, CancellationToken cancellationToken = default)
    {
        var graphics = await new NetworkGraphicsExporter().ExportAsync(project, cancellationToken);
        return await ExportHtmlAsync(project, graphics, cancellationToken);
    }

    /// <summary>
    /// Writes the BuildHtmlReport output to the project name plus .Gnss.html in the report root and
    /// records the path as project.LastReportPath.
    /// </summary>
    private async Task<string> ExportHtmlAsync(
        GnssProject project,
        GnssNetworkGraphicsExportResult graphics,
        CancellationToken cancellationToken = default)
    {
        var root = ResolveReportRoot(project);
        // A project named "Site A/B" gives "Site A_B.Gnss.html". An empty or blank name gives
        // "Project.Gnss.html".
        var fileName = SanitizeFileName(project.ProjectName) + ".Gnss.html";
        var path = Path.Combine(root, fileName);

        var html = BuildHtmlReport(project, graphics);

        // The path is stored on the project only after the write completes. A failed or cancelled
        // write leaves the previous LastReportPath in place.
        await File.WriteAllTextAsync(path, html, cancellationToken);
        project.LastReportPath = path;
        return path;
    }

    /// <summary>
    /// Builds a pipe-separated plain-text report and writes it to the project name plus .Gnss.txt,
    /// recording the path as LastTextReportPath. It has the same tables as the HTML report, in the
    /// same order, but no figures and no QC section.
    /// </summary>
    public async Task<string> ExportSummaryTextAsync(GnssProject project, CancellationToken cancellationToken = default)
    {
        var root = ResolveReportRoot(project);
        var fileName = SanitizeFileName(project.ProjectName) + ".Gnss.txt";
        var path = Path.Combine(root, fileName);

        var builder = new StringBuilder();
        builder.AppendLine("Survey Calculation and Estimation Software - GNSS Report");
        builder.AppendLine(project.ProjectName);
        builder.AppendLine();
        builder.AppendLine("Run metadata");
        builder.AppendLine($"Generated: {DateTimeOffset.Now:u}");
        builder.AppendLine($"Rnx2Rtkp executable: {project.ProcessingSettings.Rnx2RtkpExecutablePath}");
        builder.AppendLine($"RTKLIB version: {(string.IsNullOrWhiteSpace(project.RtklibVersion) ? "not recorded" : project.RtklibVersion)}");
        // Placeholders stand in for a missing adjustment result or QC summary, so this report can
        // be produced before an adjustment has run.
        builder.AppendLine($"Adj/Val mode: {project.AdjustmentResult?.Summary ?? "Adjustment not run"}");
        builder.AppendLine($"QC: {project.LastQcSummary?.OverallStatus ?? "unknown"}");
        builder.AppendLine($"Datum: {project.CoordinateMetadata.Datum} | Projection: {project.CoordinateMetadata.Projection} | Zone: {project.CoordinateMetadata.Zone}");
        builder.AppendLine($"Project kind: {project.ProcessingSettings.AdjustmentMode}");
        builder.AppendLine();
        builder.AppendLine("Import files");
        foreach (var file in project.ImportFiles)
        {
            // Only file names are printed for the source and RINEX paths; the directories are
            // dropped.
            builder.AppendLine($"{file.FileKind} | use={file.Use} | receiver={file.ReceiverFormat} | source={System.IO.Path.GetFileName(file.SourcePath)} | rinex={System.IO.Path.GetFileName(file.OutputObservationPath)} | status={file.Status}");
        }
        builder.AppendLine();
        builder.AppendLine("Processing profiles");
        foreach (var profile in project.ProcessingProfiles)
        {
            // Marks the active profile with '*' using a case-insensitive id match. The other
            // profiles get a space, so each line starts with one flag character.
            var flag = profile.ProfileId.Equals(project.ActiveProcessingProfileId, StringComparison.OrdinalIgnoreCase) ? "*" : " ";
            builder.AppendLine($"{flag} {profile.Name} | workflow={profile.WorkflowKind} | mode={profile.RtklibPositioningMode} | freq={profile.FrequencyCount} | sol={profile.SolutionType} | mask={profile.ElevationMaskDegrees} | amb={profile.AmbiguityResolutionMode}");
        }
        builder.AppendLine("Stations");
        foreach (var station in project.Stations)
        {
            builder.AppendLine($"{station.StationName} | use={station.Use} | role={station.Role} | source={station.CoordinateSource} | rinex={Path.GetFileName(station.RinexObservationPath)} | H={station.AntennaHeight:0.0000} | {station.AntennaHeightType} | {station.AntennaModel} | {station.ReceiverType} | {station.Status} | {station.SetupWarning}");
        }
        builder.AppendLine();
        builder.AppendLine("Baseline QC");
        // Values come from baseline.Result when it exists. With no result, the solution column
        // falls back to baseline.Status, and the numeric columns print empty because the ?. chains
        // and Format yield empty strings.
        foreach (var baseline in project.Baselines)
        {
            var baselineResult = baseline.Result;
            // Duration prefers the common observation time over the occupation time, and
            // satellites prefer the common count over the plain count. For example, a common
            // duration of 3725 s prints as 01:02:05.
            builder.AppendLine($"{baseline.FromStationName} to {baseline.ToStationName} | use={baseline.IsEnabled} | solution={(baselineResult?.SolutionStatus ?? baseline.Status)} | len={Format(baselineResult?.BaselineLength)} | duration_s={FormatDurationClock(baselineResult?.CommonObservationDurationSeconds ?? baselineResult?.OccupationDurationSeconds)} | epochs={baselineResult?.EpochCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty} | fixed_epochs={baselineResult?.FixedEpochCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty} | fixed_pct={Format(baselineResult?.FixedPercentage)} | common_satellites={(baselineResult?.CommonSatelliteCount ?? baselineResult?.SatelliteCount)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty} | final_quality={baselineResult?.FinalQualityCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty} | rms_e={Format(baselineResult?.RmsEast)} | rms_n={Format(baselineResult?.RmsNorth)} | rms_h={Format(baselineResult?.RmsHeight)} | ratio={Format(baselineResult?.Ratio)} | float_reason={baselineResult?.FloatReason ?? string.Empty}{StringTable.CommandLineLabel()}{baselineResult?.CommandLine} | error={baselineResult?.ErrorMessage ?? string.Empty}");
        }
        builder.AppendLine();
        builder.AppendLine("Adjustment summary");
        // A missing adjustment prints its counts as 0 here, whereas the HTML summary prints n/a.
        builder.AppendLine($"{StringTable.ObservationCountLabel()}{project.AdjustmentResult?.ObservationCount ?? 0}{StringTable.UnknownCountLabel()}{project.AdjustmentResult?.UnknownComponentCount ?? 0}{StringTable.DegreesOfFreedomLabel()}{project.AdjustmentResult?.DegreesOfFreedom ?? 0}{StringTable.RedundancyLabel()}{project.AdjustmentResult?.Redundancy ?? 0}{StringTable.UnitWeightLabel()}{Format(project.AdjustmentResult?.UnitWeightStdDev)}");
        builder.AppendLine();
        builder.AppendLine("Adjusted control report");
        // Control rows come from GnssCadExporter.BuildControlPoints. The HTML table, the PDF text
        // and the JSON stations list use the same source.
        foreach (var row in GnssCadExporter.BuildControlPoints(project))
        {
            builder.AppendLine($"{row.PointNumber} | Lat={row.Latitude.ToString()} | Lon={row.Longitude.ToString()} | EllH={row.EllipsoidalHeight:0.0000} | Easting={row.Easting:0.0000} | Northing={row.Northing:0.0000} | Elevation={row.Elevation:0.0000} | Source={row.CoordinateSource} | Status={row.Status} | Solution={row.Solution}");
        }
        builder.AppendLine();
        builder.AppendLine("Control comparison report");
        // When no adjustment exists, the empty collection fallback lets the loop run with no rows
        // instead of failing on null.
        foreach (var comparison in project.AdjustmentResult?.CoordinateComparisons ?? [])
        {
            builder.AppendLine($"{comparison.StationName}{StringTable.RtklibEastingLabel()}{Format(comparison.RtklibEasting)} | Northing={Format(comparison.RtklibNorthing)} | EllH={Format(comparison.RtklibElevation)}{StringTable.AdjustedEastingLabel()}{Format(comparison.AdjustedEasting)} | Northing={Format(comparison.AdjustedNorthing)} | EllH={Format(comparison.AdjustedElevation)} | ΔE_adj={Format(comparison.DeltaEasting)} m | ΔN_adj={Format(comparison.DeltaNorthing)} m | ΔElev_adj={Format(comparison.DeltaElevation)}{StringTable.HorizontalErrorLabel()}{Format(comparison.HorizontalError)}{StringTable.VerticalErrorLabel()}{Format(comparison.VerticalError)} m | {comparison.CoordinateQuality}");
        }
        builder.AppendLine();
        builder.AppendLine("Residuals");
        foreach (var residual in project.AdjustmentResult?.Residuals ?? [])
        {
            var flag = residual.IsWarning ? "Warning" : "OK";
            builder.AppendLine($"{residual.FromStationName} -> {residual.ToStationName} | dx={residual.ResidualX:0.0000} m | dy={residual.ResidualY:0.0000} m | dz={residual.ResidualZ:0.0000} m | Length={residual.ResidualLength:0.0000} m | {flag}");
        }
        builder.AppendLine();
        builder.AppendLine("Warnings");
        // Project warnings come first, then adjustment warnings. Concat keeps duplicates, so a
        // warning present in both lists is printed twice.
        foreach (var warning in project.ReportWarnings.Concat(project.AdjustmentResult?.Warnings ?? []))
        {
            builder.AppendLine($"- {warning}");
        }

        var text = builder.ToString();
        // As with the HTML report, LastTextReportPath is updated only after the file has been
        // written.
        await File.WriteAllTextAsync(path, text, cancellationToken);
        project.LastTextReportPath = path;
        return path;
    }

    /// <summary>
    /// Assembles the HTML report. Markup fragments come from StringTable, and every project text
    /// value passes through Escape. Booleans and numbers formatted here are inserted as produced.
    /// Sections follow this order: metadata, figures, QC, import files, profiles, stations,
    /// baselines, adjustment, control, comparison, residuals, warnings.
    /// </summary>
    private static string BuildHtmlReport(GnssProject project, GnssNetworkGraphicsExportResult graphics)
    {
        // Row fragments are fetched once and reused for every table row below.
        var rowOpen = StringTable.HtmlRowOpen();
        var cellBreak = StringTable.HtmlCellBreak();
        var rowClose = StringTable.HtmlRowClose();

        var builder = new StringBuilder();
        builder.AppendLine(StringTable.HtmlDocumentStart());
        builder.AppendLine(StringTable.HtmlHeadSection());
        builder.AppendLine(StringTable.HtmlBodyStart());
        builder.AppendLine($"{StringTable.HtmlTitleOpen()}{Escape(project.ProjectName)}{StringTable.HtmlTitleClose()}");
        builder.AppendLine(StringTable.HtmlMetadataTableOpen());
        AppendLine(builder, StringTable.GeneratedLabel(), DateTimeOffset.Now.ToString("u", System.Globalization.CultureInfo.InvariantCulture));
        AppendLine(builder, StringTable.WorkflowLabel(), project.WorkflowLabel);
        AppendLine(builder, StringTable.LocationLabel(), project.Location);
        AppendLine(builder, StringTable.Rnx2RtkpLabel(), project.ProcessingSettings.Rnx2RtkpExecutablePath);
        AppendLine(builder, StringTable.RtklibVersionLabel(), string.IsNullOrWhiteSpace(project.RtklibVersion) ? "not recorded" : project.RtklibVersion);
        AppendLine(builder, StringTable.DatumLabel(), $"{project.CoordinateMetadata.Datum} | Projection: {project.CoordinateMetadata.Projection} | Zone: {project.CoordinateMetadata.Zone}");
        AppendLine(builder, StringTable.QcLabel(), project.LastQcSummary?.OverallStatus ?? "unknown");
        AppendLine(builder, StringTable.AdjustmentLabel(), project.AdjustmentResult?.Summary ?? "Adjustment not run");
        builder.AppendLine(StringTable.HtmlTableClose());
        builder.AppendLine(StringTable.HtmlFiguresOpen());
        // Figures reference only the PNG outputs. The PDF variants appear in the export result but
        // not in the HTML.
        AppendFigure(builder, graphics.NetworkPlotPngPath, StringTable.NetworkPlotCaption());
        builder.AppendLine(StringTable.HtmlNetworkPlotEnd());
        AppendFigure(builder, graphics.BaselineMapPngPath, StringTable.BaselineMapCaption());
        builder.AppendLine(StringTable.HtmlBaselineMapEnd());
        AppendFigure(builder, graphics.ErrorEllipsePngPath, StringTable.ErrorEllipseCaption());
        builder.AppendLine(StringTable.HtmlQcSectionStart());
        AppendLine(builder, StringTable.QcStatusLabel(), project.LastQcSummary?.OverallStatus ?? "unknown");
        // With no QC summary the counts show n/a, while Format leaves the residual and unit-weight
        // cells empty.
        AppendLine(builder, StringTable.EnabledStationsLabel(), project.LastQcSummary?.EnabledStationCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, StringTable.EnabledBaselinesLabel(), project.LastQcSummary?.EnabledBaselineCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, StringTable.SuccessfulBaselinesLabel(), project.LastQcSummary?.SuccessfulBaselineCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, StringTable.MaximumResidualLabel(), Format(project.LastQcSummary?.MaximumResidualMeters));
        AppendLine(builder, "Unit weight", Format(project.LastQcSummary?.UnitWeightStdDev));
        builder.AppendLine(StringTable.HtmlTableClose());
        builder.AppendLine(StringTable.HtmlImportFilesTableOpen());
        foreach (var file in project.ImportFiles)
        {
            builder.AppendLine($"{rowOpen}{file.Use}{cellBreak}{Escape(file.FileKind)}{cellBreak}{Escape(file.ReceiverFormat)}{cellBreak}{Escape(Path.GetFileName(file.SourcePath))}{cellBreak}{Escape(Path.GetFileName(file.OutputObservationPath))}{cellBreak}{Escape(file.Status)}{rowClose}");
        }
        builder.AppendLine(StringTable.HtmlProfilesTableOpen());
        foreach (var profile in project.ProcessingProfiles)
        {
            var isActive = profile.ProfileId.Equals(project.ActiveProcessingProfileId, StringComparison.OrdinalIgnoreCase);
            // Prints the active flag as a boolean, decided by the same case-insensitive id match
            // used by the text report.
            builder.AppendLine($"{rowOpen}{isActive}{cellBreak}{Escape(profile.Name)}{cellBreak}{Escape(profile.WorkflowKind)}{cellBreak}{Escape(profile.RtklibPositioningMode)}{cellBreak}{profile.FrequencyCount}{cellBreak}{Escape(profile.SolutionType)}{cellBreak}{Escape(profile.ElevationMaskDegrees)}{cellBreak}{Escape(profile.AmbiguityResolutionMode)}{rowClose}");
        }
        builder.AppendLine(StringTable.HtmlStationsTableOpen());
        foreach (var station in project.Stations)
        {
            builder.AppendLine($"{rowOpen}{station.Use}{cellBreak}{Escape(station.StationName)}{cellBreak}{Escape(station.Role.ToString())}{cellBreak}{Escape(station.CoordinateSource.ToString())}{cellBreak}{Escape(Path.GetFileName(station.RinexObservationPath))}{cellBreak}{station.AntennaHeight.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}{cellBreak}{Escape(station.AntennaHeightType)}{cellBreak}{Escape(station.AntennaModel)}{cellBreak}{Escape(station.ReceiverType)}{cellBreak}{Escape(station.Status)}{cellBreak}{Escape(station.SetupWarning)}{rowClose}");
        }
        builder.AppendLine(StringTable.HtmlBaselinesTableOpen());
        foreach (var baseline in project.Baselines)
        {
            var baselineResult = baseline.Result;
            // Uses the same fallbacks as the text report. It adds a QC cell that shows the raw
            // baseline QC status followed by its ClassifyBaselineQcText form.
            builder.AppendLine($"{rowOpen}{baseline.IsEnabled}{cellBreak}{Escape(baseline.FromStationName)}{cellBreak}{Escape(baseline.ToStationName)}{cellBreak}{Escape(baselineResult?.SolutionStatus ?? baseline.Status)}{cellBreak}{Format(baselineResult?.BaselineLength)}{cellBreak}{Escape(FormatDurationClock(baselineResult?.CommonObservationDurationSeconds ?? baselineResult?.OccupationDurationSeconds))}{cellBreak}{baselineResult?.EpochCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty}{cellBreak}{baselineResult?.FixedEpochCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty}{cellBreak}{Format(baselineResult?.FixedPercentage)}{cellBreak}{(baselineResult?.CommonSatelliteCount ?? baselineResult?.SatelliteCount)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty}{cellBreak}{baselineResult?.FinalQualityCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty}{cellBreak}{Format(baselineResult?.RmsEast)}{cellBreak}{Format(baselineResult?.RmsNorth)}{cellBreak}{Format(baselineResult?.RmsHeight)}{cellBreak}{Format(baselineResult?.Ratio)}{StringTable.HtmlQcCellOpen()}{Escape(baseline.QcStatus)}{StringTable.HtmlQcClassificationOpen()}{Escape(ClassifyBaselineQcText(baseline.QcStatus))}{cellBreak}{Escape(baselineResult?.FloatReason ?? string.Empty)}{cellBreak}{Escape(baselineResult?.ErrorMessage ?? string.Empty)}{rowClose}");
        }
        builder.AppendLine(StringTable.HtmlAdjustmentSectionOpen());
        // Writes the adjustment block as labelled rows; see AppendAdjustmentSummary for how
        // missing values appear.
        AppendAdjustmentSummary(builder, project.AdjustmentResult);
        builder.AppendLine(StringTable.HtmlControlTableOpen());
        foreach (var row in GnssCadExporter.BuildControlPoints(project))
        {
            // Latitude and longitude use their own ToString; the grid values use the fixed
            // four-decimal pattern.
            builder.AppendLine($"{rowOpen}{Escape(row.PointNumber)}{cellBreak}{row.Latitude.ToString()}{cellBreak}{row.Longitude.ToString()}{cellBreak}{row.EllipsoidalHeight:0.0000}{cellBreak}{row.Easting:0.0000}{cellBreak}{row.Northing:0.0000}{cellBreak}{row.Elevation:0.0000}{cellBreak}{Escape(row.CoordinateSource.ToString())}{cellBreak}{Escape(row.Status)}{cellBreak}{Escape(row.Solution)}{rowClose}");
        }
        builder.AppendLine(StringTable.HtmlComparisonTableOpen());
        foreach (var comparison in project.AdjustmentResult?.CoordinateComparisons ?? [])
        {
            builder.AppendLine($"{rowOpen}{Escape(comparison.StationName)}{cellBreak}{Format(comparison.RtklibEasting)}{cellBreak}{Format(comparison.RtklibNorthing)}{cellBreak}{Format(comparison.RtklibElevation)}{cellBreak}{Format(comparison.AdjustedEasting)}{cellBreak}{Format(comparison.AdjustedNorthing)}{cellBreak}{Format(comparison.AdjustedElevation)}{cellBreak}{Format(comparison.DeltaEasting)}{cellBreak}{Format(comparison.DeltaNorthing)}{cellBreak}{Format(comparison.DeltaElevation)}{cellBreak}{Format(comparison.HorizontalError)}{cellBreak}{Format(comparison.VerticalError)}{cellBreak}{Escape(comparison.CoordinateQuality)}{rowClose}");
        }
        builder.AppendLine(StringTable.HtmlResidualTableOpen());
        foreach (var residual in project.AdjustmentResult?.Residuals ?? [])
        {
            var flag = residual.IsWarning ? "Warning" : "OK";
            // Both station names are escaped separately with an arrow between them, so a residual
            // such as A to B fills one cell.
            builder.AppendLine($"{rowOpen}{Escape(residual.FromStationName)} -> {Escape(residual.ToStationName)}{cellBreak}{residual.ResidualX:0.0000}{cellBreak}{residual.ResidualY:0.0000}{cellBreak}{residual.ResidualZ:0.0000}{cellBreak}{residual.ResidualLength:0.0000}{cellBreak}{flag}{rowClose}");
        }
        builder.AppendLine(StringTable.HtmlWarningsListOpen());
        foreach (var warning in project.ReportWarnings.Concat(project.AdjustmentResult?.Warnings ?? []))
        {
            builder.AppendLine($"{StringTable.HtmlListItemOpen()}{Escape(warning)}{StringTable.HtmlListItemClose()}");
        }
        builder.AppendLine(StringTable.HtmlDocumentEnd());
        return builder.ToString();
    }

    /// <summary>
    /// Prints four decimals in invariant culture, or an empty string for null. For example,
    /// 12.345678 gives 12.3457, and null gives an empty cell or field.
    /// </summary>
    private static string Format(double? value)
    {
        return value?.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Writes a two-cell label/value row. Both sides are HTML-encoded here, so callers pass raw
    /// text.
    /// </summary>
    private static void AppendLine(StringBuilder builder, string label, string value)
    {
        builder.AppendLine($"{StringTable.HtmlLabelCellOpen()}{Escape(label)}{StringTable.HtmlValueCellOpen()}{Escape(value)}{StringTable.HtmlRowClose()}");
    }

    /// <summary>
    /// The full path is never written. The figure reference is the file name alone, with
    /// GraphicsFolderPrefix added only when the image's immediate parent folder matches
    /// GraphicsFolderName case-insensitively. A blank path gives an empty reference.
    /// </summary>
    private static void AppendFigure(StringBuilder builder, string path, string caption)
    {
        var fileName = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFileName(path);
        if (!string.IsNullOrWhiteSpace(path)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), StringTable.GraphicsFolderName(), StringComparison.OrdinalIgnoreCase))
        {
            fileName = StringTable.GraphicsFolderPrefix() + fileName;
        }

        builder.AppendLine($"{StringTable.HtmlFigureOpen()}{Escape(fileName)}{StringTable.HtmlFigureCaptionOpen()}{Escape(caption)}{StringTable.HtmlFigureClose()}");
    }

    /// <summary>
    /// A missing adjustment prints "Adjustment not run", an empty mode and n/a for every count,
    /// while Format leaves unit weight blank.
    /// </summary>
    private static void AppendAdjustmentSummary(StringBuilder builder, GnssNetworkAdjustmentResult? adjustment)
    {
        builder.AppendLine("Adjustment summary");
        AppendLine(builder, "Adjustment", adjustment?.Summary ?? "Adjustment not run");
        AppendLine(builder, "Mode", adjustment?.Mode.ToString() ?? string.Empty);
        AppendLine(builder, "Control stations", adjustment?.FixedControlCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, "Unknown control / held-free control", adjustment?.UnknownControlCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, "Baseline vectors", adjustment?.BaselineCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, "Observations / measurements", adjustment?.ObservationCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, "Unknown components", adjustment?.UnknownComponentCount.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, "Degrees of freedom", adjustment?.DegreesOfFreedom.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, "Redundancy / DOF", adjustment?.Redundancy.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "n/a");
        AppendLine(builder, "Unit weight", Format(adjustment?.UnitWeightStdDev));
        builder.AppendLine("Notes: Adj/Val results combine the reliable RTKLIB baseline vectors with configured control coordinates and are reported at project precision.");
    }

    /// <summary>
    /// Matches case-insensitively. The two known statuses are returned in their canonical spelling,
    /// and the StringTable key is swapped for its display text. Anything else comes back unchanged;
    /// for example, "baselines" becomes "Baselines" and "Float" stays "Float".
    /// </summary>
    private static string ClassifyBaselineQcText(string qcStatus)
    {
        if (qcStatus.Equals("Baselines", StringComparison.OrdinalIgnoreCase))
        {
            return "Baselines";
        }

        if (qcStatus.Equals("Coordinates", StringComparison.OrdinalIgnoreCase))
        {
            return "Coordinates";
        }

        if (qcStatus.Equals(StringTable.OtherQcStatusKey(), StringComparison.OrdinalIgnoreCase))
        {
            return StringTable.OtherQcStatusText();
        }

        return qcStatus;
    }

    /// <summary>
    /// Formats seconds as hh:mm:ss, so 3725 gives 01:02:05 and null gives an empty string. The hh
    /// field holds only the hours within a day, so 90000 s prints 01:00:00.
    /// </summary>
    private static string FormatDurationClock(double? durationSeconds)
    {
        if (!durationSeconds.HasValue)
        {
            return string.Empty;
        }

        return TimeSpan.FromSeconds(durationSeconds.Value).ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null becomes empty before HTML encoding, so "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;" and null
    /// values render as blank cells.
    /// </summary>
    private static string Escape(string? value)
    {
        return WebUtility.HtmlEncode(value ?? string.Empty);
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore. If the result
    /// is empty or whitespace, "Project" is used instead.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "Project" : value;
    }

    /// <summary>
    /// Every file written by this class goes to the RootFolder that LayerNames.Ensure returns for
    /// the project.
    /// </summary>
    private static string ResolveReportRoot(GnssProject project)
    {
        return LayerNames.Ensure(project).RootFolder;
    }

    /// <summary>
    /// Quotes a CSV field only when it contains a comma or a double quote, doubling any embedded
    /// quotes. For example, a,b becomes "a,b" and x"y becomes "x""y"; null becomes an empty field.
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= string.Empty;
        if (!value.Contains(',', StringComparison.Ordinal) && !value.Contains('"', StringComparison.Ordinal))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    private static string BuildProgressText(GnssProject project)
    {
        var builder = new StringBuilder();
        builder.AppendLine("GNSS-only Adjustment progress");
        builder.AppendLine($"Project: {project.ProjectName}");
        // Shows the active profile's name, or the raw profile id when no profile id matches.
        builder.AppendLine($"Profile: {project.ProcessingProfiles.FirstOrDefault(x => x.ProfileId.Equals(project.ActiveProcessingProfileId, StringComparison.OrdinalIgnoreCase))?.Name ?? project.ActiveProcessingProfileId}");
        builder.AppendLine($"QC: {project.LastQcSummary?.OverallStatus ?? "unknown"}");
        builder.AppendLine($"Adjustment: {project.AdjustmentResult?.Summary ?? "Adjustment not run"}");
        builder.AppendLine($"Mode: {project.ProcessingSettings.AdjustmentMode}");
        // The first number counts stations with Use set; the second counts enabled baselines.
        builder.AppendLine($"Enabled control stations: {project.Stations.Count(x => x.Use)}/{project.Baselines.Count(x => x.IsEnabled)} baselines");
        builder.AppendLine($"Measurements/unknowns/DOF/redundancy: {project.AdjustmentResult?.ObservationCount ?? 0}/{project.AdjustmentResult?.UnknownComponentCount ?? 0}/{project.AdjustmentResult?.DegreesOfFreedom ?? 0}/{project.AdjustmentResult?.Redundancy ?? 0}");
        builder.AppendLine(StringTable.ProgressNote());
        builder.AppendLine();
        builder.AppendLine("Control stations:");
        foreach (var station in project.Stations.Take(24))
        {
            builder.AppendLine($"{station.StationName}   {station.Role}   {station.CoordinateSource}   H={station.AntennaHeight:0.000} m   {station.AntennaHeightType}   {station.AntennaModel}   {station.SetupWarning}");
        }
        builder.AppendLine();
        builder.AppendLine("Baseline results:");
        // Baseline rows come from GnssQcReporter records rather than directly from
        // project.Baselines, and their status goes through ClassifyBaselineQcText.
        foreach (var record in new GnssQcReporter().BuildBaselineQcRecords(project).Take(24))
        {
            builder.AppendLine($"{record.BaseStationName}-{record.RoverStationName}   {record.Solution}   ratio={Format(record.Ratio)}   rms={Format(record.Rms)}   {ClassifyBaselineQcText(record.Status)}");
        }
        builder.AppendLine();
        builder.AppendLine("Adjusted control coordinates:");
        foreach (var row in GnssCadExporter.BuildControlPoints(project).Take(18))
        {
            builder.AppendLine($"{row.PointNumber}   E={row.Easting:0.000}   N={row.Northing:0.000}   H={row.Elevation:0.000}   {row.CoordinateSource}   {row.Status}   {row.Solution}");
        }
        builder.AppendLine();
        builder.AppendLine("Control comparison report:");
        // Take runs only when an adjustment exists; otherwise the empty fallback leaves the
        // section with just its heading.
        var comparisons = project.AdjustmentResult?.CoordinateComparisons.Take(18) ?? [];
        foreach (var comparison in comparisons)
        {
            builder.AppendLine($"{comparison.StationName}   dE={Format(comparison.DeltaEasting)}   dN={Format(comparison.DeltaNorthing)}   dH={Format(comparison.DeltaElevation)}   {comparison.CoordinateQuality}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Writes one CSV row per GnssQcReporter baseline record under a fixed 16-column header. Text
    /// fields pass through Csv, and numbers go through Format or invariant ToString, so decimals
    /// always use '.' and never clash with the comma delimiter.
    /// </summary>
    public async Task<string> ExportBaselineCsvAsync(GnssProject project, CancellationToken cancellationToken = default)
    {
        var root = ResolveReportRoot(project);
        var path = Path.Combine(root, SanitizeFileName(project.ProjectName) + ".GnssBaselineResults.csv");
        var builder = new StringBuilder();
        builder.AppendLine("Base,Rover,Length_m,Duration,Solution,Final_quality,Ratio,RMS_m,Fixed_pct,Fixed_epochs,Epochs,PDOP,Sats,Residual_RMS_m,Status,Float_reason");

        var records = new GnssQcReporter().BuildBaselineQcRecords(project);
        foreach (var record in records)
        {
            // Field order must match the header above. Missing nullable values print as empty
            // fields, which keeps every row at 16 columns.
            builder.AppendLine(string.Join(',',
                Csv(record.BaseStationName),
                Csv(record.RoverStationName),
                Format(record.LengthMeters),
                Csv(record.DurationText),
                Csv(record.Solution),
                record.FinalQualityCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Format(record.Ratio),
                Format(record.Rms),
                Format(record.FixedPercentage),
                record.FixedEpochs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                record.Epochs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Format(record.Pdop),
                record.Satellites?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                Format(record.ResidualRms),
                Csv(record.Status),
                Csv(record.FloatReason)));
        }

        await File.WriteAllTextAsync(path, builder.ToString(), cancellationToken);
        // Recorded only after the write completes, like the other report paths.
        project.LastBaselineCsvPath = path;
        return path;
    }

    /// <summary>
    /// Serializes an anonymous payload to the project name plus .GnssAdjustment.json. The
    /// adjustment and QC objects are serialized as they are, and a missing one becomes JSON null.
    /// Station enum values are turned into their names with ToString, and baselines are rebuilt
    /// from a fresh GnssQcReporter.
    /// </summary>
    public async Task<string> ExportAdjustmentJsonAsync(GnssProject project, CancellationToken cancellationToken = default)
    {
        var root = ResolveReportRoot(project);
        var path = Path.Combine(root, SanitizeFileName(project.ProjectName) + ".GnssAdjustment.json");
        var payload = new
        {
            project = project.ProjectName,
            workflow = project.WorkflowLabel,
            profile = project.ActiveProcessingProfileId,
            adjustment = project.AdjustmentResult,
            stations = GnssCadExporter.BuildControlPoints(project).Select(x => new
            {
                x.PointNumber,
                Role = x.Role.ToString(),
                CoordinateSource = x.CoordinateSource.ToString(),
                ManualCoordinateType = x.ManualCoordinateType.ToString(),
                x.CoordinateStatus,
                x.Status,
                x.Solution,
                x.Easting,
                x.Northing,
                x.Elevation,
                x.Latitude,
                x.Longitude,
                x.EllipsoidalHeight
            }),
            qc = project.LastQcSummary,
            baselines = new GnssQcReporter().BuildBaselineQcRecords(project)
        };
        // With no naming policy set, property names keep their declared casing, so the lower-case
        // payload keys stay lower-case and the station members stay PascalCase.
        var payloadJson = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });

        await File.WriteAllTextAsync(path, payloadJson, cancellationToken);
        project.LastAdjustmentJsonPath = path;
        return path;
    }

    /// <summary>
    /// Renders BuildProgressText into a one-page PDF through BuildPdf and writes the bytes to the
    /// project name plus .Gnss.pdf, recording the path as LastPdfReportPath.
    /// </summary>
    public async Task<string> ExportPdfReportAsync(GnssProject project, CancellationToken cancellationToken = default)
    {
        var root = ResolveReportRoot(project);
        var path = Path.Combine(root, SanitizeFileName(project.ProjectName) + ".Gnss.pdf");

        var content = BuildProgressText(project);

        var pdfStream = BuildPdf(content);
        await File.WriteAllBytesAsync(path, pdfStream, cancellationToken);
        project.LastPdfReportPath = path;
        return path;
    }

    /// <summary>
    /// Produces a minimal single-page PDF by hand: a text content stream, five numbered objects, a
    /// cross-reference table of byte offsets and a trailer pointing at object 1 as the root.
    /// </summary>
    private static byte[] BuildPdf(string text)
    {
        // Σ is replaced because the content is encoded with Encoding.ASCII, which turns characters
        // outside ASCII into '?'. Only the first 56 lines are kept.
        var safeLines = text
            .Replace("Σ", "Sigma", StringComparison.Ordinal)
            .Split('\n')
            .Take(56)
            .ToArray();
        var sb = new StringBuilder();
        // Sets Helvetica at 10 pt with 12 pt leading, starting 40 pt from the left and 760 pt up
        // on a 792 pt page. Each T* moves down one leading, so the 56th line sits at 760 − 55×12 =
        // 100 pt.
        sb.AppendLine("BT");
        sb.AppendLine("/F1 10 Tf 12 TL");
        sb.AppendLine("40 760 Td");
        foreach (var line in safeLines)
        {
            sb.Append('(').Append(EscapePdf(line)).AppendLine(") Tj");
            sb.AppendLine("T* ");
        }
        sb.AppendLine("ET");
        // The stream /Length comes from these ASCII bytes, taken from the same StringBuilder text
        // that is embedded in object 5.
        var content = Encoding.ASCII.GetBytes(sb.ToString());

        var objects = new List<string>
        {
            "1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n",
            "2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n",
            "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >> endobj\n",
            "4 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj\n",
            $"5 0 obj << /Length {content.Length} >> stream\n{sb} endstream endobj\n"
        };

        using var stream = new MemoryStream();
        using var writer = new StreamWriter(stream, Encoding.ASCII, leaveOpen: true);
        writer.WriteLine("%PDF-1.4");
        // The list starts with a 0 placeholder for the free entry, so offsets.Count is the object
        // count plus one. With five objects that is 6, which is used for both the xref count and
        // /Size.
        var offsets = new List<long> { 0 };
        foreach (var obj in objects.Select((o, index) => $"{index + 1}{StringTable.PdfObjectOpen()}{o}{StringTable.PdfObjectClose()}"))
        {
            // StreamWriter buffers its output, so it is flushed before stream.Position is read.
            // Without the flush, each recorded offset would lag behind the bytes already written.
            writer.Flush();
            offsets.Add(stream.Position);
            writer.Write(obj);
        }

        writer.Flush();
        // Byte position where the xref keyword begins; it is printed after startxref at the end of
        // the file.
        var xref = stream.Position;
        writer.WriteLine($"xref\n0 {offsets.Count}");
        writer.WriteLine(StringTable.PdfXrefFreeEntry());
        foreach (var offset in offsets.Skip(1))
        {
            // In-use entries use 10-digit zero-padded offsets with generation 00000; for example,
            // offset 9 becomes 0000000009.
            writer.WriteLine($"{offset:0000000000} 00000 n ");
        }
        writer.WriteLine($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>");
        writer.WriteLine("startxref");
        writer.WriteLine(xref.ToString(System.Globalization.CultureInfo.InvariantCulture));
        writer.WriteLine("%%EOF");
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Escapes backslashes first, then parentheses, so the backslashes added for ( and ) are not
    /// doubled again. For example, a(b)\c becomes a\(b\)\\c.
    /// </summary>
    private static string EscapePdf(string value)
    {
        return value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("(", "\\(", StringComparison.Ordinal)
            .Replace(")", "\\)", StringComparison.Ordinal);
    }
}
