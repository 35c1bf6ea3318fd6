using System.Reflection;
using Alignment;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BaselineProcessing;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Terrain;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using Xunit;
using static GalriNor.Tests.DialogHeadlessTests;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class GnssAndSurfaceTests
{
    /// <summary>
    /// From the GNSS view model's adjust command: a known base A and rovers B and C joined by three
    /// fixed baselines (millimetre misclosures) adjust; both rovers come out within 1 cm of their
    /// true positions.
    /// </summary>
    [Fact]
    public async Task ThreeStationNetworkAdjustsRoversWithinACentimetre()
    {
        var truth = new Dictionary<string, (double X, double Y, double Z)>
        {
            ["A"] = CoordinateConverter.GeodeticToEcef(14.6, 121.0, 50),
            ["B"] = CoordinateConverter.GeodeticToEcef(14.61, 121.01, 60),
            ["C"] = CoordinateConverter.GeodeticToEcef(14.595, 121.02, 45),
        };
        var project = new GnssProject { ProjectFilePath = Path.Combine(Path.GetTempPath(), "net20.gnss") };
        project.Stations =
        [
            new GnssStation { StationName = "A", IsKnownControl = true, Role = GnssStationRole.KnownControl, CoordinateSource = GnssCoordinateSource.ManualWgs84, KnownLatitude = 14.6, KnownLongitude = 121.0, KnownEllipsoidalHeight = 50, Latitude = 14.6, Longitude = 121.0, EllipsoidHeight = 50 },
            new GnssStation { StationName = "B", ApproxEcefX = truth["B"].X + 3, ApproxEcefY = truth["B"].Y - 2, ApproxEcefZ = truth["B"].Z + 1 },
            new GnssStation { StationName = "C", ApproxEcefX = truth["C"].X - 5, ApproxEcefY = truth["C"].Y + 4, ApproxEcefZ = truth["C"].Z },
        ];
        project.Baselines = [Baseline("A", "B", 0.004, -0.003, 0.002), Baseline("A", "C", -0.003, 0.002, 0), Baseline("B", "C", 0.002, 0, -0.004)];
        var viewModel = new GnssNetworkViewModel(project) { ShowMessageAsync = (_, _) => Task.CompletedTask };

        Assert.True(viewModel.AdjustNetworkCommand.CanExecute(null));
        await Task.Run(() => viewModel.AdjustNetworkCommand.Execute(null)).WaitAsync(TimeSpan.FromSeconds(30));

        GnssNetworkAdjustmentResult result = project.AdjustmentResult!;
        Assert.True(result.Success);
        Assert.Equal(3, result.DegreesOfFreedom);
        foreach (string rover in new[] { "B", "C" })
        {
            GnssAdjustedStation station = result.Stations.Single(item => item.StationName == rover);
            double error = Math.Sqrt(Math.Pow(station.EcefX - truth[rover].X, 2) + Math.Pow(station.EcefY - truth[rover].Y, 2) + Math.Pow(station.EcefZ - truth[rover].Z, 2));
            Assert.True(error < 0.01, $"{rover} is {error:F4} m off");
        }

        GnssBaseline Baseline(string from, string to, double dx, double dy, double dz) => new()
        {
            FromStationName = from,
            ToStationName = to,
            Result = new GnssBaselineResult
            {
                Success = true,
                SolutionStatus = GnssSolutionStatus.Fixed,
                DeltaEcefX = truth[to].X - truth[from].X + dx,
                DeltaEcefY = truth[to].Y - truth[from].Y + dy,
                DeltaEcefZ = truth[to].Z - truth[from].Z + dz,
                Rms = 0.005
            }
        };
    }

    /// <summary>
    /// Through the command line: a 25-point PNEZD file (z = 100 + 0.01 E + 0.02 N, one bad row) is
    /// imported and a TIN is generated from the imported points; it spans the 40 x 40 m square
    /// at the points' eastings and northings, with every vertex on the plane.
    /// </summary>
    [Fact]
    public async Task ImportedPointsMakeATin()
    {
        string path = Path.Combine(Path.GetTempPath(), $"points_{Guid.NewGuid():N}.csv");
        var lines = new List<string> { "99,bad,2000,100,BAD" };
        for (int number = 0; number < 25; number++)
        {
            double northing = 5000 + 10 * (number / 5), easting = 2000 + 10 * (number % 5);
            lines.Add(FormattableString.Invariant($"{number + 1},{northing},{easting},{Plane(easting, northing)},TOPO"));
        }

        File.WriteAllLines(path, lines);
        try
        {
            var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
            document.CommandManager.SubmitInput(StringTable.GetString4996());
            document.CommandManager.SubmitInput(path);
            document.CommandManager.SubmitInput(StringTable.GetString5007());
            for (int wait = 0; wait < 100 && !document.Engine.Entities.OfType<ScTinSurface>().Any(); wait++)
            {
                await Task.Delay(50);
            }

            var surface = Assert.Single(document.Engine.Entities.OfType<ScTinSurface>()).Surface;
            Assert.Equal(25, surface.Vertices.Count);
            Assert.Equal(1600, surface.Triangles.Sum(triangle => triangle.Area2D), 6);
            Assert.Equal((2000d, 2040d), (surface.Vertices.Min(vertex => vertex.X), surface.Vertices.Max(vertex => vertex.X)));
            Assert.All(surface.Vertices, vertex => Assert.Equal(Plane(vertex.X, vertex.Y), vertex.Z, 6));
        }
        finally
        {
            File.Delete(path);
        }

        static double Plane(double easting, double northing) => 100 + 0.01 * easting + 0.02 * northing;
    }

    /// <summary>
    /// The grid-of-sections detail report of three sections (fill areas 10, 20 and 5 at stations
    /// 0, 10 and 30) totals the grid volumes 10 x 10 + 20 x 20 = 500, not the average end areas' 400.
    /// </summary>
    [Fact]
    public void GridOfSectionsDetailReportTotalsTheGridVolumes()
    {
        var project = new VolumeCrossSectionProject();
        foreach (var (station, height) in new[] { (0d, 1d), (10d, 2d), (30d, 0.5d) })
        {
            project.Sections.Add(new VolumeSectionProfileData
            {
                StationNumber = station,
                BaseProfile = new VolumeTinProfileData { SurfaceName = "Base", Points = [new() { Distance = 0 }, new() { Distance = 10 }] },
                OverlayProfiles = [new VolumeTinProfileData { SurfaceName = "Top", Points = [new() { Distance = 0, Elevation = height }, new() { Distance = 10, Elevation = height }] }]
            });
        }

        string report = VolumeManagerService.FormatAnalysisReport(new VolumeManagerService().AnalyzeVolumes(project, []), VolumeComputationMethod.Second);

        Assert.Contains("TOTAL VOLUME: 500.000 FILL m3", report);
    }

    /// <summary>
    /// From the GNSS view model's export report command: a project with two fixed baselines
    /// (382 and 249 of 400 epochs fixed) writes the HTML, PDF, text, CSV and JSON reports and the
    /// plots it lists, and the HTML shows each baseline's fixed percentage.
    /// </summary>
    [Fact]
    public async Task ExportReportWritesTheReportsWithEachBaselinesFixedPercentage()
    {
        string folder = Directory.CreateTempSubdirectory("gnss_report_").FullName;
        try
        {
            var project = new GnssProject { ProjectName = "Net", ProjectFilePath = Path.Combine(folder, "net.gnss") };
            project.Stations =
            [
                new GnssStation { StationName = "A", IsKnownControl = true, Role = GnssStationRole.KnownControl, CoordinateSource = GnssCoordinateSource.ManualWgs84, KnownLatitude = 14.6, KnownLongitude = 121.0, KnownEllipsoidalHeight = 50, Latitude = 14.6, Longitude = 121.0, EllipsoidHeight = 50 },
                new GnssStation { StationName = "B", Latitude = 14.61, Longitude = 121.01, EllipsoidHeight = 60 },
                new GnssStation { StationName = "C", Latitude = 14.595, Longitude = 121.02, EllipsoidHeight = 45 },
            ];
            project.Baselines = [Fixed("B", 382, 95.5), Fixed("C", 249, 62.25)];
            var finished = new TaskCompletionSource<ExportCompletionOptions?>();
            var viewModel = new GnssNetworkViewModel(project)
            {
                ShowMessageAsync = (_, _) => Task.FromResult(finished.TrySetResult(null)),
                ShowExportCompletionDialogAsync = options => Task.FromResult(finished.TrySetResult(options)),
            };

            viewModel.ExportReportCommand.Execute(null);
            ExportCompletionOptions? completion = await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.NotNull(completion);
            IReadOnlyList<string> paths = completion!.OutputFilePaths!;
            Assert.All(paths, path => Assert.True(new FileInfo(path).Length > 0, path));
            string html = File.ReadAllText(paths[0]);
            Assert.Contains("95.5000", html);
            Assert.Contains("62.2500", html);
        }
        finally
        {
            Directory.Delete(folder, true);
        }

        static GnssBaseline Fixed(string rover, int fixedEpochs, double fixedPercentage) => new()
        {
            FromStationName = "A",
            ToStationName = rover,
            Result = new GnssBaselineResult { Success = true, SolutionStatus = GnssSolutionStatus.Fixed, EpochCount = 400, FixedEpochCount = fixedEpochs, FixedPercentage = fixedPercentage, DeltaEcefX = 100, DeltaEcefY = 200, DeltaEcefZ = 300 },
        };
    }

    /// <summary>
    /// With three baselines selected for adjustment, two of them fixed, the workspace's processing
    /// step counts all three, the same as the results step: 2 fixed of 3.
    /// </summary>
    [Fact]
    public void WorkspaceProcessingStepCountsEverySelectedBaseline()
    {
        var project = new GnssProject();
        project.Baselines = [Solved("B", GnssSolutionStatus.Fixed), Solved("C", GnssSolutionStatus.Fixed), Solved("D", GnssSolutionStatus.Float)];
        var viewModel = new GnssNetworkViewModel(project);

        string processing = viewModel.WorkspaceSteps.Single(step => step.TabIndex == 5).Status;
        Assert.StartsWith("2", processing);
        Assert.Contains("3", processing);
        Assert.Equal(viewModel.WorkspaceSteps.Single(step => step.TabIndex == 7).Status, processing);

        static GnssBaseline Solved(string rover, string status) => new()
        {
            FromStationName = "A",
            ToStationName = rover,
            Result = new GnssBaselineResult { Success = true, SolutionStatus = status },
        };
    }

    /// <summary>
    /// The PDF report's page content is a text stream: it begins text, selects the page's font
    /// and shows the report lines, and holds no file header or object text.
    /// </summary>
    [Fact]
    public async Task PdfReportPageContentIsATextStreamInThePagesFont()
    {
        string folder = Directory.CreateTempSubdirectory("gnss_pdf_").FullName;
        try
        {
            var project = new GnssProject { ProjectName = "Net", ProjectFilePath = Path.Combine(folder, "net.gnss") };
            string pdf = File.ReadAllText(await new GnssReportExporter().ExportPdfReportAsync(project));
            string content = pdf[(pdf.IndexOf(">> stream\n", StringComparison.Ordinal) + 10)..pdf.IndexOf("endstream", StringComparison.Ordinal)];

            Assert.StartsWith("BT", content);
            Assert.Contains("/F1 10 Tf", content);
            Assert.Contains("(Project: Net) Tj", content);
            Assert.DoesNotContain("%PDF", content);
            Assert.DoesNotContain(" obj", content);
            Assert.Contains("/Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >>", pdf);
            Assert.Contains("4 0 obj << /Type /Font", pdf);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The TIN editor as its command opens it, over a 32-triangle TIN of a 5 x 5 point grid picked
    /// in the mesh selector: Delete triangle, then a pick inside one triangle, and the editor's
    /// statistics line reads 31 triangles.
    /// </summary>
    [AvaloniaFact]
    public async Task TinEditorStatisticsShowTheCountAfterATriangleIsDeleted()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var points = Enumerable.Range(0, 25).Select(number => new TinPoint(10 * (number % 5), 10 * (number / 5), 100)).ToList();
        TinSurface surface = new TinSurfaceService().BuildSurface(points, null, new TinGenerationOptions());
        viewModel.Engine.AddEntityWithUndo(new ScTinSurface(surface, surface.LayerName, StringTable.ceP(), StringTable.ceP(), 0.25f));

        var editing = (Task)typeof(MainWindowViewModel).GetMethod("EditTinSurfaceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null)!;
        Dispatcher.UIThread.RunJobs();
        Window selector = window.OwnedWindows.OfType<TinMeshSelectorDialog>().Single();
        Click(selector, selector.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "OK")));
        Window editor = window.OwnedWindows.OfType<TinEditorDialog>().Single();
        var editorViewModel = (TinEditorDialogViewModel)editor.DataContext!;
        TextBlock statistics = editor.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == editorViewModel.StatisticsText);
        string Statistics(int triangles) => StringTable.TinEditMode_StatisticsPrefix_35C41430 + triangles + StringTable.TinEditMode_DeletedEdgeSeparator_CFACA9BA + 0;
        Assert.Equal(Statistics(32), statistics.Text);

        Click(editor, editor.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Delete triangle")));
        viewModel.CommandManager.SubmitInput("12,3");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(31, viewModel.Engine.Entities.OfType<ScTinSurface>().Single().Surface.Triangles.Count);
        Assert.Equal(Statistics(31), statistics.Text);
        editorViewModel.CloseCommand.Execute(null);
        await editing.WaitAsync(TimeSpan.FromSeconds(10));
        window.Hide();
    }

    /// <summary>
    /// TIN editor, Add edge, two vertex points of a 5 x 5 grid moved a little off the grid: the
    /// edge between them is in the surface and the status shows the edit's message; Undo takes it
    /// back.
    /// </summary>
    [AvaloniaFact]
    public async Task TinEditorAddEdgePutsTheEdgeInTheSurface()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var points = Enumerable.Range(0, 25).Select(n => new TinPoint(10 * (n % 5) + n * 7 % 5 * 0.3, 10 * (n / 5) + n * 3 % 4 * 0.3, 100)).ToList();
        TinSurface surface = new TinSurfaceService().BuildSurface(points, null, new TinGenerationOptions());
        viewModel.Engine.AddEntityWithUndo(new ScTinSurface(surface, surface.LayerName, StringTable.ceP(), StringTable.ceP(), 0.25f));

        var editing = (Task)typeof(MainWindowViewModel).GetMethod("EditTinSurfaceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null)!;
        Dispatcher.UIThread.RunJobs();
        Window selector = window.OwnedWindows.OfType<TinMeshSelectorDialog>().Single();
        Click(selector, selector.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "OK")));
        Window editor = window.OwnedWindows.OfType<TinEditorDialog>().Single();
        var editorViewModel = (TinEditorDialogViewModel)editor.DataContext!;
        var edge = new TinEdge(points[6], points[18]);
        bool HasEdge() => viewModel.Engine.Entities.OfType<ScTinSurface>().Single().Surface.Triangles.Any(t => t.Edges.Any(e => e.Matches(edge, 1e-9)));
        Assert.False(HasEdge());

        Click(editor, editor.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Add edge")));
        TextBlock status = editor.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == editorViewModel.StatusText);
        string prompt = status.Text!;
        viewModel.CommandManager.SubmitInput("10.6,10.6");
        viewModel.CommandManager.SubmitInput("30.3,30.6");
        Dispatcher.UIThread.RunJobs();

        Assert.True(HasEdge());
        Assert.NotEqual(prompt, status.Text);
        Assert.Equal(editorViewModel.StatusText, status.Text);
        Click(editor, editor.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Undo")));
        Assert.False(HasEdge());
        editorViewModel.CloseCommand.Execute(null);
        await editing.WaitAsync(TimeSpan.FromSeconds(10));
        window.Hide();
    }

    /// <summary>
    /// A section along a bent baseline over a plane rising 1 m per metre east: the bend vertex at
    /// 20.5 m, which is not a multiple of the 2 m interval, is sampled with its elevation.
    /// </summary>
    [Fact]
    public void PolylineSectionSamplesTheBendVertex()
    {
        var points = Enumerable.Range(0, 25).Select(n => new TinPoint(10 * (n % 5), 10 * (n / 5), 10 * (n % 5))).ToList();
        TinSurface surface = new TinSurfaceService().BuildSurface(points, null, new TinGenerationOptions());

        var profile = new CrossSectionService().BuildPolylineProfile(surface, [new TinPoint(5, 5, 0), new TinPoint(25.5, 5, 0), new TinPoint(25.5, 35, 0)], 2);

        SectionPoint bend = Assert.Single(profile.Points, p => Math.Abs(p.Distance - 20.5) < 1e-9);
        Assert.Equal(25.5, bend.Elevation, 6);
    }

    /// <summary>
    /// A spot-height text "EL -2.35" converts to a point 2.35 below datum, not above it.
    /// </summary>
    [Fact]
    public void LabelledNegativeElevationTextKeepsItsSign()
    {
        Assert.True(TextToPointsConversionService.TryParseElevation("EL -2.35", false, out double elevation));
        Assert.Equal(-2.35, elevation, 9);
    }
}
