using System.Reflection;
using Avalonia.Headless.XUnit;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using Xunit;

namespace GalriNor.Tests;

/// <summary>
/// Survey tools run from their handlers in the main window's view model, with the dialogs answered
/// as a user would.
/// </summary>
[Collection(UserFolderCollection.Name)]
public class SurveyToolTests
{
    /// <summary>
    /// Four legs typed into the traverse editor (azimuths from south) miss the start by N 0.02,
    /// E -0.03; the compass adjustment closes the loop and moves the first station to N 899.995.
    /// </summary>
    [AvaloniaFact]
    public async Task TraverseEditorShowsClosureAndCompassAdjustsTheLegs()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        TraverseEditorDialogViewModel? editor = null;
        (string, string)? closure = null;
        viewModel.ShowTraverseEditorDialogAsync = dialog =>
        {
            editor = dialog;
            dialog.Encoding = true;
            dialog.StartingTraverseNumber = "1";
            dialog.StartingNorthing = "1000";
            dialog.StartingEasting = "1000";
            dialog.LoadRows([Leg("0", "100"), Leg("90", "100"), Leg("180", "100.02"), Leg("270", "99.97")]);
            closure = (dialog.ErrorNorthing, dialog.ErrorEasting);
            dialog.CompassAdjustment = true;
            dialog.AdjustCommand.Execute(null);
            return Task.FromResult(dialog.BuildResult(TraverseEditorDialogAction.Close));
        };

        await Handler(viewModel, "RunWorkflowAsync", [typeof(OneProcessWorkflowTraverseState)], [null]);

        Assert.Equal(("0.020", "-0.030"), closure);
        Assert.Equal(("899.995", "1000.007"), (editor!.Rows[0].Northing, editor.Rows[0].Easting));
        Assert.Equal(("1000.000", "1000.000"), (editor.Rows[3].Northing, editor.Rows[3].Easting));
        Assert.Equal("0.000", editor.LinearError);
    }

    /// <summary>
    /// The same four legs after a blank row, adjusted by the transit rule: the blank row stays
    /// blank, the first leg's latitude takes 0.02 × 100/200.02 (N 899.990, E unchanged) and the
    /// loop closes on the start.
    /// </summary>
    [AvaloniaFact]
    public async Task TraverseEditorTransitAdjustmentSkipsABlankRowAndClosesTheLoop()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        TraverseEditorDialogViewModel? editor = null;
        viewModel.ShowTraverseEditorDialogAsync = dialog =>
        {
            editor = dialog;
            (dialog.Encoding, dialog.StartingTraverseNumber, dialog.StartingNorthing, dialog.StartingEasting) = (true, "1", "1000", "1000");
            dialog.LoadRows([Leg("", ""), Leg("0", "100"), Leg("90", "100"), Leg("180", "100.02"), Leg("270", "99.97")]);
            dialog.TransitAdjustment = true;
            dialog.AdjustCommand.Execute(null);
            return Task.FromResult(dialog.BuildResult(TraverseEditorDialogAction.Close));
        };

        await Handler(viewModel, "RunWorkflowAsync", [typeof(OneProcessWorkflowTraverseState)], [null]);

        Assert.Equal(("", "899.990", "1000.000"), (editor!.Rows[0].Azimuth, editor.Rows[1].Northing, editor.Rows[1].Easting));
        Assert.Equal(("1000.000", "1000.000", "0.000"), (editor.Rows[4].Northing, editor.Rows[4].Easting, editor.LinearError));
    }

    /// <summary>
    /// A traverse picked on screen (start N 1000 E 2000, then two more stations and a backsight)
    /// draws from the draft the pick hands back: two stations.
    /// </summary>
    [AvaloniaFact]
    public void TraversePickedOnScreenDrawsFromItsDraft()
    {
        var builder = new TiePoints.TraverseDrawingBuilder();
        var draft = new TraverseEditorDialogViewModel { LoopNumber = "1", StartingTraverseNumber = "1" }.CreateSnapshot();
        GalriNor.App.CAD.Entities.ScPoint[] picks = [new(2000d, 1000d), new(2000d, 1100d), new(2100d, 1100d)];

        var picked = builder.ApplyPickResult(draft, new GalriNor.App.CAD.Entities.ScPoint(2000d, 900d), picks, picks[^1], 1);
        var drawn = builder.BuildTraverseDrawing(new CadImport.CadDrawing(), new GalriNor.App.CAD.Models.CadNodSidecarData(), picked.Snapshot);

        Assert.Equal((true, 2), (drawn.Success, drawn.TraverseStationsCreated));
    }

    /// <summary>
    /// The loop the traverse editor draws (four legs, compass, adjust, draw) is a closed polyline
    /// on the traverse line layer; the traverse report lists its four courses, the last back to 1.
    /// </summary>
    [AvaloniaFact]
    public async Task TraverseReportListsTheEditorsClosedLoop()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        string report = Path.Combine(home.Root, "traverse.txt");
        viewModel.ShowTraverseEditorDialogAsync = dialog =>
        {
            TraverseEditorDialogResult? drawn = null;
            dialog.RequestClose += result => drawn = result;
            (dialog.LoopNumber, dialog.StartingTraverseNumber, dialog.StartingNorthing, dialog.StartingEasting) = ("1", "1", "1000", "1000");
            dialog.LoadRows([Leg("0", "100"), Leg("90", "100.02"), Leg("180", "100"), Leg("270", "100.01")]);
            dialog.CompassAdjustment = true;
            dialog.AdjustCommand.Execute(null);
            dialog.DrawCommand.Execute(null);
            return Task.FromResult(drawn!);
        };
        viewModel.ShowTraverseReportDialogAsync = dialog =>
        {
            TraverseReportDialogResult? chosen = null;
            dialog.RequestClose += result => chosen = result;
            (dialog.OutputFilePath, dialog.OpenFolderAfterExport) = (report, false);
            dialog.ExportCommand.Execute(null);
            return Task.FromResult(chosen!);
        };

        await Handler(viewModel, "RunWorkflowAsync", [typeof(OneProcessWorkflowTraverseState)], [null]);
        await DrawingFileTests.Commands(viewModel).ShowExportTraverseReportAsync();

        Assert.True(File.Exists(report));
        Assert.Equal(["1 2", "2 3", "3 4", "4 1"], File.ReadAllLines(report).Skip(2).TakeWhile(line => line.Length > 0).Select(line => string.Join(" ", line.Split('\t').Take(2))));
    }

    /// <summary>
    /// Points imported from a file (one bad line is skipped) show in the point list with their
    /// number, description and group, and an edited point stays in the list after Apply.
    /// </summary>
    [AvaloniaFact]
    public async Task ImportedPointsShowInThePointListAndStayAfterApply()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        string file = Path.Combine(home.Root, "points.csv");
        File.WriteAllLines(file, ["P1,1000,2000,10.5,TREE", "P2,1010,2020,11,POST", "P3,x,2030,12,BAD"]);
        var request = new ImportTopoPointsRequest { PointFile = file, PointFormat = "NEZ", PointGroup = "TOPO", BlockSize = "1", MappingFile = "" };
        await Handler(viewModel, "ImportTopoPointsAsync", [typeof(ImportTopoPointsRequest), typeof(IProgress<string>)], request, new Progress<string>());
        var lists = new List<string[]>();
        viewModel.ShowPointListDialogAsync = dialog =>
        {
            lists.Add([.. dialog.AllRows.Select(row => $"{row.PointNumber} {row.Northing} {row.Description} {row.Group}")]);
            if (lists.Count == 1)
            {
                dialog.AllRows[0].Description = "OAK";
                dialog.AllRows[0].Northing = "1005";
                dialog.ApplyCommand.Execute(null);
            }

            return Task.FromResult(true);
        };

        await Handler(viewModel, "ShowPointListAsync", Type.EmptyTypes);
        await Handler(viewModel, "ShowPointListAsync", Type.EmptyTypes);

        Assert.Equal(["P1 1000 TREE TOPO", "P2 1010 POST TOPO"], lists[0]);
        Assert.Equal(["P1 1005 OAK TOPO", "P2 1010 POST TOPO"], lists[1]);
    }

    /// <summary>
    /// Deleting P1 in the point list removes its labels but keeps those of P2, imported 3 m east
    /// of it (inside the 6 m search radius).
    /// </summary>
    [AvaloniaFact]
    public async Task DeletingAPointInThePointListKeepsItsNeighboursLabels()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        string file = Path.Combine(home.Root, "points.csv");
        File.WriteAllLines(file, ["P1,1000,2000,10.5,TREE", "P2,1000,2003,11,POST"]);
        var request = new ImportTopoPointsRequest { PointFile = file, PointFormat = "NEZ", PointGroup = "TOPO", BlockSize = "1", MappingFile = "", LabelPointNumber = true, LabelElevation = true };
        await Handler(viewModel, "ImportTopoPointsAsync", [typeof(ImportTopoPointsRequest), typeof(IProgress<string>)], request, new Progress<string>());
        viewModel.ShowPointListDialogAsync = dialog =>
        {
            dialog.SelectedRow = dialog.AllRows[0];
            dialog.DeleteCommand.Execute(null);
            dialog.ApplyCommand.Execute(null);
            return Task.FromResult(true);
        };

        await Handler(viewModel, "ShowPointListAsync", Type.EmptyTypes);

        Assert.Equal(["P2", "11.000"], viewModel.Engine.Entities.OfType<GalriNor.App.CAD.Entities.ScText>().Select(text => text.Text));
    }

    /// <summary>
    /// A point-northing-easting file (one bad line is skipped) reads each point at its northing
    /// and easting.
    /// </summary>
    [Fact]
    public void PointNorthingEastingFileReadsNorthingBeforeEasting()
    {
        using var home = new UserFolderScope();
        string file = Path.Combine(home.Root, "points.txt");
        File.WriteAllLines(file, ["1,5000.5,2000.25", "2,5010,2020", "3,x,2030"]);

        var points = new GalriNor.App.Services.Terrain.PointImportService().ReadPoints(file, "PNE");

        Assert.Equal([(5000.5, 2000.25), (5010d, 2020d)], points.Select(point => (point.Northing, point.Easting)));
    }

    /// <summary>
    /// A point-northing-easting-elevation file keeps each point's elevation.
    /// </summary>
    [Fact]
    public void PointNorthingEastingElevationFileKeepsTheElevation()
    {
        using var home = new UserFolderScope();
        string file = Path.Combine(home.Root, "points.txt");
        File.WriteAllLines(file, ["1,5000.5,2000.25,101.5", "2,5010,2020,102"]);

        var points = new GalriNor.App.Services.Terrain.PointImportService().ReadPoints(file, "PNEZ");

        Assert.Equal([101.5, 102d], points.Select(point => point.Elevation));
    }

    /// <summary>
    /// Calculate in the grid convergence dialog shows the convergence of its base point in the
    /// zone picked from its list when the dialog opens again: 0.5 degrees east of zone III's
    /// meridian (121) at 14.5 N it is atan(tan 0.5 * sin 14.5) = 0.125193 degrees, negated grid to
    /// true, the same from a plane tie point at that position, and nothing for an unreadable
    /// northing.
    /// </summary>
    [AvaloniaFact]
    public async Task GridConvergenceCalculateShowsTheResultInTheDialog()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        var shown = new List<string>();
        Action<GridConvergenceDialogViewModel>[] edits =
        [
            dialog => (dialog.SelectedZone, dialog.BasePointEasting, dialog.BasePointNorthing) = (dialog.ZoneOptions[2], "553896.7816", "1603546.4413"),
            dialog => dialog.IsGridToTrue = true,
            dialog => (dialog.IsPlaneCoordinateSystem, dialog.TiePointEasting, dialog.TiePointNorthing, dialog.TiePointLatitude, dialog.TiePointLongitude) = (true, "553896.7816", "1603546.4413", "14.5", "121.5"),
            dialog => dialog.BasePointNorthing = "abc",
        ];
        viewModel.ShowGridConvergenceDialogAsync = dialog =>
        {
            shown.Add($"{dialog.Convergence} {dialog.AppliedRotation} {dialog.LatitudeUsed} {dialog.LongitudeUsed} {dialog.StatusText}");
            GridConvergenceDialogResult? result = null;
            dialog.RequestClose += closed => result = closed;
            if (shown.Count <= edits.Length)
            {
                edits[shown.Count - 1](dialog);
            }

            (shown.Count <= edits.Length ? dialog.CalculateCommand : dialog.CloseCommand).Execute(null);
            return Task.FromResult(result);
        };

        await Handler(viewModel, "ShowGridConvergenceAsync", Type.EmptyTypes);

        Assert.Equal(
        [
            "0.000000 0.000000   ",
            "0.125193 0.125193 14.500000 121.500000 ",
            "0.125193 -0.125193 14.500000 121.500000 ",
            "0.125193 -0.125193 14.500000 121.500000 ",
            "    abc",
        ], shown);
    }

    /// <summary>
    /// Text factor 1.5, scale 1:1000, claimant on and area off, applied in the Create TD table
    /// (complex) dialog, are what the dialog shows when the command opens it again.
    /// </summary>
    [AvaloniaFact]
    public async Task TdTableComplexSettingsShowAgainOnReopen()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        var shown = new List<string>();
        viewModel.ShowCreateTdTableComplexDialogAsync = dialog =>
        {
            shown.Add($"{dialog.TextFactor} {dialog.CurrentPlotScale} {dialog.IncludeClaimant} {dialog.IncludeArea}");
            CreateTdTableComplexDialogResult? result = null;
            dialog.RequestClose += closed => result = closed;
            (dialog.TextFactor, dialog.CurrentPlotScale, dialog.IncludeClaimant, dialog.IncludeArea) = ("1.5", "1:1000", true, false);
            dialog.ApplyCommand.Execute(null);
            return Task.FromResult(result!);
        };

        await DrawingFileTests.Commands(viewModel).ShowCreateTdTableComplexAsync();
        await DrawingFileTests.Commands(viewModel).ShowCreateTdTableComplexAsync();

        Assert.Equal("1.5 1:1000 True False", shown[1]);
    }

    /// <summary>
    /// A GED boundary line with survey-sized coordinates imports with its vertices to the
    /// millimetre.
    /// </summary>
    [Fact]
    public void GedBoundaryImportKeepsCoordinatesToTheMillimetre()
    {
        using var home = new UserFolderScope();
        string path = Path.Combine(home.Root, "boundary.ged");
        File.WriteAllLines(path, ["bPlineWithWidth", "0", "1", "12", "p$512345.678$4321098.765", "p$512355.679$4321088.754", "-1"]);
        var drawing = new CadImport.CadDrawing();

        Assert.True(new global::App.Validation.GedImporter().ImportGedFile(drawing, path).Success);

        var vertices = drawing.Entities.OfType<GalriNor.App.CAD.Entities.ScPolyline>().Single().Vertices;
        Assert.Equal(512345.678, vertices[0].PreciseX, 6);
        Assert.Equal(4321098.765, vertices[0].PreciseY, 6);
        Assert.Equal(4321088.754, vertices[1].PreciseY, 6);
    }

    /// <summary>
    /// A stake-point CSV whose rows carry an elevation in a fourth column, mapped as the
    /// elevation column, previews both rows as valid.
    /// </summary>
    [AvaloniaFact]
    public async Task StakePointPreviewAcceptsRowsWithAnElevationColumn()
    {
        using var home = new UserFolderScope();
        string csv = Path.Combine(home.Root, "stakes.csv");
        File.WriteAllLines(csv, ["1,1000.5,2000.25,12.3", "2,1010,2010,12.8"]);
        var viewModel = new MainWindowViewModel();
        string? status = null;
        viewModel.ShowImportStakePointsDialogAsync = dialog =>
        {
            (dialog.CsvFilePath, dialog.ElevationColumn) = (csv, "4");
            dialog.OpenPreviewCommand.Execute(null);
            status = dialog.PreviewStatus;
            return Task.FromResult<ImportStakePointsDialogResult>(null!);
        };

        await Handler(viewModel, "ImportStakePointsAsync", Type.EmptyTypes);

        Assert.Equal("Showing 2 preview rows. Valid: 2. Invalid: 0.", status);
    }

    /// <summary>
    /// The setting-out report opened on a drawing of two open traverses, one of them selected,
    /// reports the one selected traverse in its status line.
    /// </summary>
    [AvaloniaFact]
    public async Task SettingOutReportStatusCountsTheSelectedTraverses()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        var first = new GalriNor.App.CAD.Entities.ScPolyline([new(0, 0, 0), new(30, 0, 0), new(30, 20, 0)], "0");
        viewModel.Engine.AddEntityWithUndo(first);
        viewModel.Engine.AddEntityWithUndo(new GalriNor.App.CAD.Entities.ScPolyline([new(50, 0, 0), new(80, 0, 0)], "0"));
        viewModel.Engine.Selection.SetSelection(viewModel.Engine.Entities, first);
        string? status = null;
        viewModel.ShowSettingOutReportDialogAsync = dialog =>
        {
            status = dialog.StatusMessage;
            return Task.FromResult<SettingOutReportDialogResult>(null!);
        };

        await Handler(viewModel, "GenerateSettingOutReportAsync", Type.EmptyTypes);

        Assert.Equal("1-line selected-traverse report path.", status);
    }

    /// <summary>
    /// A location table of nine-digit correspondence codes, one region down to one barangay: the
    /// region lists its province, the province its municipality and the municipality its barangay.
    /// </summary>
    [Fact]
    public void LocationCatalogListsEachPlaceUnderItsParent()
    {
        using var home = new UserFolderScope();
        Alignment.SupportFileLocator.SetCustomSupportRoot(home.Root);
        try
        {
            static Dictionary<string, string> Row(string name, string code, string level) =>
                new() { ["Name"] = name, ["Correspondence Code"] = code, ["Geographic Level"] = level };
            string path = Alignment.SupportFileLocator.Shared.ResolveWithFallback(Localization.StringTable.CVU(), false);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new
            {
                GeoLocation = new[]
                {
                    Row("Cordillera", "140000000", Localization.StringTable.CVP()),
                    Row("Abra", "140100000", Localization.StringTable.CVp()),
                    Row("Bangued", "140101000", Localization.StringTable.CVQ()),
                    Row("Agtangao", "140101001", Localization.StringTable.CVR())
                }
            }));

            var catalog = new Subdivision.SurveyLocationCatalog();
            SurveyLocationItem province = Assert.Single(catalog.ProvincesOf(Assert.Single(catalog.Regions())));
            Assert.Equal("Abra", province.Name);
            SurveyLocationItem municipality = Assert.Single(catalog.MunicipalitiesOf(province));
            Assert.Equal("Bangued", municipality.Name);
            Assert.Equal("Agtangao", Assert.Single(catalog.BarangaysOf(municipality)).Name);
        }
        finally
        {
            Alignment.SupportFileLocator.SetCustomSupportRoot(string.Empty);
        }
    }

    /// <summary>
    /// Label area with Flip checked, aligned to a selected line running east (0 degrees), then
    /// applied: the labels turn once, to 180 degrees.
    /// </summary>
    [AvaloniaFact]
    public async Task LabelAreaFlipTurnsAnAlignedAngleOnce()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        var line = new GalriNor.App.CAD.Entities.ScLine(new(0d, 0d), new(10d, 0d), "0", "Black", "Continuous");
        viewModel.Engine.AddEntityWithUndo(line);
        viewModel.Engine.Selection.SetSelection(viewModel.Engine.Entities, line);
        GalriNor.App.Models.LabelAreaDialogResult? applied = null;
        viewModel.ShowLabelAreaDialogAsync = dialog =>
        {
            dialog.RequestClose += result => applied = result;
            dialog.Flip = true;
            dialog.AlignToSelectedCommand.Execute(null);
            dialog.ApplyCommand.Execute(null);
            return Task.FromResult<GalriNor.App.Models.LabelAreaDialogResult?>(null);
        };

        await Handler(viewModel, "LabelAreaAsync", Type.EmptyTypes);

        Assert.Equal(180d, applied!.Options.RotationDegrees);
    }

    /// <summary>
    /// Title TD on a drawing with a path: an owner saved for lot 7, then Preview (answered by the
    /// dialog host), shows the saved owner when the dialog reopens.
    /// </summary>
    [AvaloniaFact]
    public async Task TitleTechDescPreviewKeepsTheSavedRecord()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel();
        var documents = (CadImport.DocumentManager)typeof(MainWindowViewModel).GetField("documentService", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(viewModel)!;
        documents.ActiveDocument.FilePath = Path.Combine(home.Root, "plan.dwg");
        viewModel.ShowMessageAsync = (_, _) => Task.CompletedTask;
        var owners = new List<string>();
        viewModel.ShowTitleTechDescDialogAsync = dialog =>
        {
            var closed = new TaskCompletionSource<TitleTechDescDialogResult?>();
            dialog.RequestClose += result => closed.TrySetResult(result);
            owners.Add(dialog.Owner);
            if (owners.Count == 1)
            {
                (dialog.SelectedLotNumber, dialog.Owner) = ("7", "Ana");
                dialog.SaveCommand.Execute(null);
            }
            else if (owners.Count == 2)
            {
                return Task.FromResult<TitleTechDescDialogResult?>(new(TitleTechDescDialogAction.Preview, new TitleTechDescRequest { SelectedLotNumber = "7" }));
            }
            else
            {
                dialog.CloseCommand.Execute(null);
            }

            return closed.Task;
        };

        await Handler(viewModel, "RunTitleTechDescAsync", Type.EmptyTypes);
        await Handler(viewModel, "RunTitleTechDescAsync", Type.EmptyTypes);

        Assert.Equal("Ana", owners[2]);
    }

    private static TraverseEditorRowSnapshot Leg(string azimuth, string distance) => new("", "", azimuth, distance, "", "");

    private static Task Handler(MainWindowViewModel viewModel, string name, Type[] parameters, params object?[] arguments) =>
        (Task)typeof(MainWindowViewModel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, parameters)!.Invoke(viewModel, arguments)!;
}
