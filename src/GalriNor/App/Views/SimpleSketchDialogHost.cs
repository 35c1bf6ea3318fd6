using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CadImport;
using Subdivision;
using TiePoints;
using GalriNor.App.CAD.Entities;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView
{
    private SimpleSketchDialogHost? simpleSketchDialogHost;

    /// <summary>
    /// Named like its type, so the inline sketch actions reach this view's host and its picker.
    /// </summary>
    private SimpleSketchDialogHost SimpleSketchDialogHost =>
        simpleSketchDialogHost ??= new SimpleSketchDialogHost(() => mainViewModel, PickFilePathAsync);
}

/// <summary>
/// Runs the export actions of the hosted simple sketch dialog without closing it. Each export
/// writes the active drawing to a file the user picks; the WLD export writes the world file of
/// the last DXF written.
/// </summary>
public sealed class SimpleSketchDialogHost
{
    private const string NoPolylines = nameof(NoPolylines);
    private const string KmlSettingsSection = "KML_OPTS";
    private readonly Func<MainWindowViewModel?> getMainViewModel;
    private readonly Func<string, Task<string>> pickFilePathAsync;
    private string? lastDxfPath;

    public SimpleSketchDialogHost(Func<MainWindowViewModel?> getMainViewModel, Func<string, Task<string>> pickFilePathAsync)
    {
        this.getMainViewModel = getMainViewModel;
        this.pickFilePathAsync = pickFilePathAsync;
    }

    public async Task ExportDxfAsync(SimpleSketchDialogViewModel viewModel)
    {
        lastDxfPath = null;
        var main = getMainViewModel();
        var path = await PickPathAsync(main, viewModel, ".dxf");
        if (main is null || path is null)
        {
            return;
        }

        try
        {
            var result = await new DxfExporter().ExportAsync(
                path,
                main.Engine,
                Path.GetFileNameWithoutExtension(path),
                null,
                viewModel.NodSidecar,
                null);
            lastDxfPath = string.IsNullOrWhiteSpace(result.DxfPath) ? path : result.DxfPath;
            main.CommandLineService.Record($"{lastDxfPath} ({result.EntityCount})");
        }
        catch (Exception ex)
        {
            main.CommandLineService.Record(ex.Message);
        }
    }

    /// <summary>
    /// Writes the world file beside the DXF that ExportDxfAsync just wrote; nothing is written
    /// when that export was cancelled or failed. Drawing coordinates are grid coordinates, so the
    /// two control-point pairs map each point onto itself.
    /// </summary>
    public async Task ExportDxfWldAsync(SimpleSketchDialogViewModel viewModel)
    {
        var main = getMainViewModel();
        if (lastDxfPath is null)
        {
            return;
        }

        var wldPath = Path.ChangeExtension(lastDxfPath, ".wld");
        try
        {
            await File.WriteAllTextAsync(wldPath, "0,0 0,0\r\n1,0 1,0\r\n");
            main?.CommandLineService.Record(wldPath);
        }
        catch (Exception ex)
        {
            main?.CommandLineService.Record(ex.Message);
        }
    }

    /// <summary>
    /// Writes the visible polylines of the drawing as SVG paths, north up, in drawing units.
    /// </summary>
    public async Task ExportSvgAsync(SimpleSketchDialogViewModel viewModel)
    {
        var main = getMainViewModel();
        var path = await PickPathAsync(main, viewModel, ".svg");
        if (main is null || path is null)
        {
            return;
        }

        var polylines = main.Engine.VisibleEntities.OfType<ScPolyline>().Where(x => x.Vertices.Count >= 2).ToList();
        if (polylines.Count == 0)
        {
            main.CommandLineService.Record(NoPolylines);
            return;
        }

        try
        {
            await File.WriteAllTextAsync(path, BuildSvg(polylines), Encoding.UTF8);
            main.CommandLineService.Record($"{path} ({polylines.Count})");
        }
        catch (Exception ex)
        {
            main.CommandLineService.Record(ex.Message);
        }
    }

    /// <summary>
    /// Writes the drawing through the KML exporter, with the datum and zone last stored by the
    /// KML dialog for this drawing, and packs the result into a KMZ.
    /// </summary>
    public async Task ExportKmzAsync(SimpleSketchDialogViewModel viewModel)
    {
        var main = getMainViewModel();
        var path = await PickPathAsync(main, viewModel, ".kmz");
        if (main is null || path is null)
        {
            return;
        }

        var workFolder = Path.Combine(Path.GetTempPath(), "SimpleSketchKmz_" + Guid.NewGuid().ToString("N"));
        try
        {
            var kmlPath = Path.Combine(workFolder, "doc.kml");
            var options = new KmlExportOptions
            {
                OutputFilePath = kmlPath,
                DrawingName = Path.GetFileNameWithoutExtension(path)
            };
            var settings = SidecarStore.CollectStringValues(viewModel.NodSidecar, KmlSettingsSection);
            if (settings.TryGetValue(nameof(KmlExportOptions.Datum), out var datum) && !string.IsNullOrWhiteSpace(datum))
            {
                options = options with { Datum = datum };
            }
            if (settings.TryGetValue(nameof(KmlExportOptions.Zone), out var zone) && !string.IsNullOrWhiteSpace(zone))
            {
                options = options with { Zone = zone };
            }

            var result = new KmlExporter().Export(main.Engine, options);
            var writtenKml = string.IsNullOrWhiteSpace(result.OutputPath) ? kmlPath : result.OutputPath;
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(writtenKml, "doc.kml");
                foreach (var file in Directory.EnumerateFiles(workFolder, "*", SearchOption.AllDirectories))
                {
                    if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(writtenKml), StringComparison.OrdinalIgnoreCase))
                    {
                        archive.CreateEntryFromFile(file, Path.GetRelativePath(workFolder, file).Replace('\\', '/'));
                    }
                }
            }

            main.CommandLineService.Record($"{path} ({result.ExportedCount})");
        }
        catch (Exception ex)
        {
            main.CommandLineService.Record(ex.Message);
        }
        finally
        {
            if (Directory.Exists(workFolder))
            {
                Directory.Delete(workFolder, true);
            }
        }
    }

    /// <summary>
    /// Asks for the output path, starting in the project folder with the survey number as the
    /// file name; a blank answer cancels. The extension is always the export's own.
    /// </summary>
    private async Task<string?> PickPathAsync(MainWindowViewModel? main, SimpleSketchDialogViewModel viewModel, string extension)
    {
        if (main is null)
        {
            return null;
        }

        var name = string.IsNullOrWhiteSpace(viewModel.SurveyNo) ? "SimpleSketch" : viewModel.SurveyNo.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        var folder = main.GetCurrentProjectFolder();
        var initialPath = string.IsNullOrWhiteSpace(folder) ? name + extension : Path.Combine(folder, name + extension);
        var picked = await pickFilePathAsync(initialPath);
        return string.IsNullOrWhiteSpace(picked) ? null : Path.ChangeExtension(picked.Trim(), extension);
    }

    private static string BuildSvg(IReadOnlyList<ScPolyline> polylines)
    {
        var points = polylines.SelectMany(x => x.Vertices).ToList();
        var minX = points.Min(p => p.PreciseX);
        var maxX = points.Max(p => p.PreciseX);
        var minY = points.Min(p => p.PreciseY);
        var maxY = points.Max(p => p.PreciseY);
        var width = Math.Max(maxX - minX, 1e-6);
        var height = Math.Max(maxY - minY, 1e-6);
        var margin = Math.Max(width, height) * 0.02;
        var strokeWidth = Math.Max(width, height) / 500d;

        // SVG's y axis points down, so each y is measured down from the top of the drawing.
        string X(double x) => (x - minX + margin).ToString("0.####", CultureInfo.InvariantCulture);
        string Y(double y) => (maxY - y + margin).ToString("0.####", CultureInfo.InvariantCulture);
        string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        var svg = new StringBuilder();
        svg.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ")
            .Append(N(width + 2 * margin)).Append(' ').Append(N(height + 2 * margin)).AppendLine("\">");
        svg.Append("<g fill=\"none\" stroke=\"black\" stroke-width=\"").Append(N(strokeWidth))
            .AppendLine("\" stroke-linejoin=\"round\" stroke-linecap=\"round\">");
        foreach (var polyline in polylines)
        {
            var vertices = polyline.Vertices;
            var d = new StringBuilder();
            d.Append('M').Append(X(vertices[0].PreciseX)).Append(' ').Append(Y(vertices[0].PreciseY));
            for (var i = 0; i < polyline.SegmentCount; i++)
            {
                var from = vertices[i];
                var to = vertices[(i + 1) % vertices.Count];
                var bulge = i < polyline.Bulges.Count ? polyline.Bulges[i] : 0f;
                if (Math.Abs(bulge) > 1e-9)
                {
                    // A bulge is tan(quarter of the included angle); a positive bulge turns
                    // counter-clockwise as seen, which is SVG's sweep flag 0.
                    var chord = Math.Sqrt(Math.Pow(to.PreciseX - from.PreciseX, 2) + Math.Pow(to.PreciseY - from.PreciseY, 2));
                    var radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
                    d.Append(" A").Append(N(radius)).Append(' ').Append(N(radius)).Append(" 0 ")
                        .Append(Math.Abs(bulge) > 1 ? '1' : '0').Append(' ')
                        .Append(bulge > 0 ? '0' : '1').Append(' ')
                        .Append(X(to.PreciseX)).Append(' ').Append(Y(to.PreciseY));
                }
                else
                {
                    d.Append(" L").Append(X(to.PreciseX)).Append(' ').Append(Y(to.PreciseY));
                }
            }

            if (polyline.IsClosed)
            {
                d.Append(" Z");
            }

            svg.Append("<path d=\"").Append(d).AppendLine("\"/>");
        }

        svg.AppendLine("</g>");
        svg.AppendLine("</svg>");
        return svg.ToString();
    }
}
