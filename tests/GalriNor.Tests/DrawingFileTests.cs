using System.Reflection;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using TiePoints;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class DrawingFileTests
{
    /// <summary>A valid ASCII DXF without subclass markers: a LINE and a closed 4-vertex
    /// LWPOLYLINE on LOTS, a CIRCLE and a TEXT on NOTES.</summary>
    private const string Dxf = "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\nLOTS\n10\n0\n20\n0\n11\n10\n21\n0\n" +
        "0\nLWPOLYLINE\n8\nLOTS\n90\n4\n70\n1\n10\n0\n20\n0\n10\n10\n20\n0\n10\n10\n20\n10\n10\n0\n20\n10\n" +
        "0\nCIRCLE\n8\nNOTES\n10\n5\n20\n5\n40\n2\n0\nTEXT\n8\nNOTES\n10\n1\n20\n1\n40\n0.5\n1\nLOT 7\n0\nENDSEC\n0\nEOF\n";

    /// <summary>
    /// Through the main window's command handlers (the licensed commands' callbacks, behind the
    /// gate), with the pickers and the Import DWG/DXF dialog answered like a user: the dialog in
    /// Open mode opens the DXF with all four entities; SAVE asks for a project instead of writing
    /// the DXF; Import mode adds the entities to the open drawing; export to out.dxf writes a DXF
    /// that opens again with the same entities; the source DXF never changes.
    /// </summary>
    [AvaloniaFact]
    public async Task DxfOpensImportsSavesAndExportsThroughTheMainWindow()
    {
        using var home = new UserFolderScope();
        string source = Path.Combine(home.Root, "site.dxf");
        File.WriteAllText(source, Dxf);
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        string picked = source;
        bool openMode = true;
        int projectDialogs = 0;
        viewModel.PickExportDwgDxfFileAsync = _ => Task.FromResult<string?>(picked);
        viewModel.ShowCreateProjectDialogAsync = _ =>
        {
            projectDialogs++;
            return Task.FromResult<GalriNor.App.Models.CreateProjectResult?>(null);
        };
        viewModel.ShowImportDwgDxfDialogAsync = dialog => AnswerImportDialog(dialog, home.Root, picked, openMode);

        await Commands(viewModel).ShowImportDwgDxfAsync();
        AssertSiteEntities(viewModel.Engine.Entities, 1);
        var opened = viewModel.Engine;

        await Commands(viewModel).SaveDrawingAsync();
        Assert.Equal(1, projectDialogs);
        Assert.Equal(Dxf, File.ReadAllText(source));

        openMode = false;
        await Commands(viewModel).ShowImportDwgDxfAsync();
        Assert.Same(opened, viewModel.Engine);
        AssertSiteEntities(viewModel.Engine.Entities, 2);
        Assert.Equal(Dxf, File.ReadAllText(source));

        picked = Path.Combine(home.Root, "out.dxf");
        await Commands(viewModel).ExportDwgDxfAsync();
        openMode = true;
        await Commands(viewModel).ShowImportDwgDxfAsync();
        Assert.NotSame(opened, viewModel.Engine);
        AssertSiteEntities(viewModel.Engine.Entities, 2);
    }

    private static void AssertSiteEntities(IReadOnlyList<ScEntity> entities, int copies)
    {
        Assert.Equal(4 * copies, entities.Count);
        Assert.Equal(copies, entities.OfType<ScLine>().Count(line => line.LayerName == "LOTS"));
        Assert.Equal(copies, entities.OfType<ScCircle>().Count(circle => circle.LayerName == "NOTES"));
        Assert.Equal(copies, entities.OfType<ScDText>().Count(text => text.LayerName == "NOTES"));
        Assert.All(entities.OfType<ScPolyline>(), polyline => Assert.True(polyline.IsClosed && polyline.Vertices.Count == 4 && polyline.LayerName == "LOTS"));
        Assert.Equal(copies, entities.OfType<ScPolyline>().Count());
    }

    /// <summary>
    /// The four-entity DXF with an ARC on LOTS and a LEADER on NOTES added, opened through the
    /// Import DWG/DXF dialog in Open mode and saved with SAVE into a new project: a fresh main
    /// window lists the saved drawing in its Recent Files menu, and choosing that entry opens it
    /// with all six entities, same geometry and layers.
    /// </summary>
    [AvaloniaFact]
    public async Task SavedDrawingReopensFromRecentFilesWithItsEntitiesAndLayers()
    {
        using var home = new UserFolderScope();
        string source = Path.Combine(home.Root, "site.dxf");
        File.WriteAllText(source, Dxf.Replace("0\nENDSEC", "0\nARC\n8\nLOTS\n10\n20\n20\n5\n40\n3\n50\n0\n51\n90\n" +
            "0\nLEADER\n8\nNOTES\n76\n3\n10\n2\n20\n2\n10\n4\n20\n6\n10\n8\n20\n6\n0\nENDSEC"));
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        viewModel.ShowCreateProjectDialogAsync = _ => Task.FromResult<GalriNor.App.Models.CreateProjectResult?>(new(home.Root, "Job", "site"));
        viewModel.ShowImportDwgDxfDialogAsync = dialog => AnswerImportDialog(dialog, home.Root, source, true);
        await Commands(viewModel).ShowImportDwgDxfAsync();
        List<string> opened = viewModel.Engine.Entities.Select(Describe).Order().ToList();
        await Commands(viewModel).SaveDrawingAsync();

        string saved = Assert.Single(Directory.GetFiles(Path.Combine(home.Root, "Job")));
        var reopened = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = reopened };
        window.Show();
        await Settle();
        MenuItem recentFiles = window.GetVisualDescendants().OfType<MenuItem>().Single(item => item.Name == "RecentFilesMenu");
        recentFiles.Open();
        await Settle();
        MenuItem entry = recentFiles.Items.OfType<MenuItem>().Single(item => item.CommandParameter is RecentFileItem file && file.FilePath == saved);
        entry.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Settle(() => reopened.Engine.Entities.Count > 0);
        Assert.Equal(6, opened.Count);
        Assert.Equal(opened, reopened.Engine.Entities.Select(Describe).Order());
        window.Hide();
    }

    /// <summary>
    /// SAVE on a new drawing with a line in it asks for a project named after the drawing, not
    /// after a generated untitled name.
    /// </summary>
    [AvaloniaFact]
    public async Task SavingANewDrawingWithEntitiesProposesItsOwnName()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        string? proposed = null;
        viewModel.ShowCreateProjectDialogAsync = name =>
        {
            proposed = name;
            return Task.FromResult<GalriNor.App.Models.CreateProjectResult?>(null);
        };
        viewModel.Engine.AddEntityWithUndo(new ScLine(new ScPoint(0d, 0d), new ScPoint(10d, 0d), "LOTS", "Black", "Continuous"));
        await Commands(viewModel).SaveDrawingAsync();
        Assert.Equal(Commands(viewModel).GetActiveDrawingName() + StringTable.bdS(), proposed);
    }

    /// <summary>
    /// EXPORT of a drawing with a line in it, with out.dxf picked, writes out.dxf, which opens
    /// again with the line.
    /// </summary>
    [AvaloniaFact]
    public async Task DxfExportWritesTheDxfFileThatWasPicked()
    {
        using var home = new UserFolderScope();
        string target = Path.Combine(home.Root, "out.dxf");
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        viewModel.PickExportDxfFileAsync = _ => Task.FromResult<string?>(target);
        viewModel.Engine.AddEntityWithUndo(new ScLine(new ScPoint(0d, 0d), new ScPoint(10d, 0d), "LOTS", "Black", "Continuous"));
        await Commands(viewModel).ExportDrawingAsync();
        var drawn = viewModel.Engine;
        viewModel.ShowImportDwgDxfDialogAsync = dialog => AnswerImportDialog(dialog, home.Root, target, true);
        await Commands(viewModel).ShowImportDwgDxfAsync();
        Assert.NotSame(drawn, viewModel.Engine);
        Assert.Single(viewModel.Engine.Entities.OfType<ScLine>());
    }

    /// <summary>
    /// Two reference points stored in the shared KML list, then Export to KML run from the main
    /// window: with "Do not use reference point" unticked its dialog lists both, and picking BM-2
    /// fills the four coordinate boxes with BM-2's values.
    /// </summary>
    [AvaloniaFact]
    public async Task KmlExportDialogListsStoredReferencePointsAndPickingOneFillsItsCoordinates()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The list is kept under the support folder; it is pointed into the temporary home.
        SupportFileLocator.SetCustomSupportRoot(home.Root);
        try
        {
            var store = new KmlReferencePointStore();
            store.AddReferencePoint(new() { ReferenceName = "BM-2", Northing = "1600020", Easting = "500030", Latitude = "14.4700", Longitude = "121.0300" });
            store.AddReferencePoint(new() { ReferenceName = "BM-1", Northing = "1600000", Easting = "500000", Latitude = "14.4600", Longitude = "121.0000" });

            Task export = Commands(viewModel).ShowExportToKmlAsync();
            await Settle(() => window.OwnedWindows.OfType<ExportToKmlDialog>().Any());
            ExportToKmlDialog dialog = window.OwnedWindows.OfType<ExportToKmlDialog>().Single();
            DialogHeadlessTests.Click(dialog, dialog.GetVisualDescendants().OfType<CheckBox>().First(box => Equals(box.Content, "Do not use reference point")));
            ComboBox list = dialog.GetVisualDescendants().OfType<ComboBox>().Single(box => box.ItemsSource == ((ExportToKmlDialogViewModel)dialog.DataContext!).ReferencePointOptions);
            Assert.True(list.IsEffectivelyEnabled);
            Assert.Equal(["BM-1", "BM-2"], list.Items.Cast<string>());
            list.SelectedItem = "BM-2";
            Dispatcher.UIThread.RunJobs();
            // The visible boxes start with the output path, then the four coordinates.
            Assert.Equal(["1600020", "500030", "14.4700", "121.0300"], dialog.GetVisualDescendants().OfType<TextBox>().Where(box => box.IsEffectivelyVisible).Select(box => box.Text).Skip(1).Take(4));

            Button cancel = dialog.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Cancel"));
            cancel.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            DialogHeadlessTests.Click(dialog, cancel);
            await export;
        }
        finally
        {
            SupportFileLocator.SetCustomSupportRoot(string.Empty);
            window.Hide();
        }
    }

    /// <summary>
    /// A reference point added while another program holds the saved list locked is refused, and
    /// the saved point is kept; added again once the lock is gone, both points are listed.
    /// </summary>
    [Fact]
    public void KmlReferencePointAddedWhileTheSavedListIsLockedKeepsTheSavedPoints()
    {
        using var home = new UserFolderScope();
        SupportFileLocator.SetCustomSupportRoot(home.Root);
        try
        {
            var store = new KmlReferencePointStore();
            Assert.True(store.AddReferencePoint(new() { ReferenceName = "BM-1", Northing = "1600000", Easting = "500000", Latitude = "14.4600", Longitude = "121.0000" }).Success);
            var second = new GalriNor.App.Services.Survey.Kml.KmlReferencePointRecord { ReferenceName = "BM-2", Northing = "1600020", Easting = "500030", Latitude = "14.4700", Longitude = "121.0300" };
            using (new FileStream(SupportFileLocator.Shared.ResolveWithFallback("KmlRef.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.False(store.AddReferencePoint(second).Success);
            }

            Assert.True(store.AddReferencePoint(second).Success);
            Assert.Equal(["BM-1", "BM-2"], store.LoadReferencePoints().Select(point => point.ReferenceName));
        }
        finally
        {
            SupportFileLocator.SetCustomSupportRoot(string.Empty);
        }
    }

    /// <summary>
    /// Export SDR's picker, opened from the migration dialog's GED browse button: a click on a
    /// drawing saved as .sdr draws it in the picker's preview pane, and a click on an unreadable
    /// .sdr then empties the pane.
    /// </summary>
    [AvaloniaFact]
    public async Task ExportSdrPickerDrawsTheClickedDrawingInItsPreviewPane()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        viewModel.Engine.AddEntityWithUndo(new ScPolyline([new ScPoint(0, 0, 0), new ScPoint(30, 0, 0), new ScPoint(30, 20, 0)], StringTable.ceP(), isClosed: true));
        string drawing = Path.Combine(home.Root, "site.sdr");
        await new SeltaNoProjectService().SaveProjectAsync(drawing, viewModel.Engine, "site");
        File.WriteAllText(Path.Combine(home.Root, "notes.sdr"), "not a drawing");
        await Settle();
        foreach (Window reminder in window.OwnedWindows.ToList())
        {
            reminder.Close();
        }

        Task migrate = Commands(viewModel).ShowConvertLdxAsync();
        await Settle(() => window.OwnedWindows.OfType<MigrateToSeltaNoDialog>().Any());
        MigrateToSeltaNoDialog dialog = window.OwnedWindows.OfType<MigrateToSeltaNoDialog>().Single();
        DialogHeadlessTests.Click(dialog, dialog.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Browse ged file")));
        await Settle(() => dialog.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Any());
        OpenScalcPreviewDialogContent picker = dialog.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Single();
        var pickerViewModel = (OpenScalcPreviewDialogViewModel)picker.DataContext!;
        pickerViewModel.FolderPath = home.Root;
        await Settle();
        ListBox files = picker.GetVisualDescendants().OfType<ListBox>().Single(list => list.Name == "FileListBox");
        Border pane = picker.GetVisualDescendants().OfType<Border>().Single(border => border.Name == "PreviewBorder");

        DialogHeadlessTests.Click(dialog, files.ContainerFromItem(pickerViewModel.Files.Single(file => file.FullPath == drawing))!);
        await Settle(() => pickerViewModel.PreviewEngine is not null);
        Assert.NotNull(Assert.IsType<Image>(pane.Child).Source);

        DialogHeadlessTests.Click(dialog, files.ContainerFromItem(pickerViewModel.Files.Single(file => file.DisplayName == "notes.sdr"))!);
        await Settle(() => !pickerViewModel.IsBusy);
        Assert.Null(pickerViewModel.PreviewEngine);
        Assert.Null(((Image)pane.Child!).Source);

        pickerViewModel.CancelCommand.Execute(null);
        await Settle();
        DialogHeadlessTests.Click(dialog, dialog.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Close")));
        await migrate;
        window.Hide();
    }

    /// <summary>
    /// The geographic calculator's batch-file Browse, opened from the main window: the picker is
    /// hosted in the calculator's own window (the main window is disabled under it), and a click on
    /// a file row and on Open brings that file back as the batch file path.
    /// </summary>
    [AvaloniaFact]
    public async Task GeoCalcBatchFilePickerOpensInTheCalculatorAndReturnsTheClickedFile()
    {
        using var home = new UserFolderScope();
        var (viewModel, window) = await DialogHeadlessTests.MainWindowWithLine();
        string batch = Path.Combine(home.Root, "points" + global::Platform.FileFilter.NormalizeExtension(StringTable.ImportFilePattern1()));
        File.WriteAllText(batch, "P1");
        File.WriteAllText(Path.Combine(home.Root, "drawing." + StringTable.bdU()), "P2");

        Task calculator = Commands(viewModel).ShowGeographicCalculatorAsync();
        await Settle(() => window.OwnedWindows.OfType<GeoCalcDialog>().Any());
        GeoCalcDialog dialog = window.OwnedWindows.OfType<GeoCalcDialog>().Single();
        var calculatorModel = (GeoCalcDialogViewModel)dialog.DataContext!;
        DialogHeadlessTests.Click(dialog, dialog.GetVisualDescendants().OfType<CheckBox>().First(box => Equals(box.Content, "Is batch conversion")));
        DialogHeadlessTests.Click(dialog, dialog.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Browse")));
        await Settle(() => dialog.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Any());
        OpenScalcPreviewDialogContent picker = dialog.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Single();
        Assert.Empty(window.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>());
        var pickerViewModel = (OpenScalcPreviewDialogViewModel)picker.DataContext!;
        pickerViewModel.FolderPath = home.Root;
        await Settle();
        ListBox files = picker.GetVisualDescendants().OfType<ListBox>().Single(list => list.Name == "FileListBox");

        Assert.DoesNotContain(pickerViewModel.Files, file => file.FullPath.EndsWith(StringTable.bdU()));
        DialogHeadlessTests.Click(dialog, files.ContainerFromItem(pickerViewModel.Files.Single(file => file.FullPath == batch))!);
        // Open sits below the picker's visible part, so the picker is wheeled down to it first.
        dialog.MouseWheel(picker.TranslatePoint(new Point(picker.Bounds.Width / 2, 20), dialog)!.Value, new Vector(0, -10));
        DialogHeadlessTests.Click(dialog, picker.GetVisualDescendants().OfType<Button>().Single(button => button.Command == pickerViewModel.OpenCommand));
        await Settle(() => calculatorModel.BatchFilePath.Length > 0);

        Assert.Equal(batch, calculatorModel.BatchFilePath);
        Assert.Empty(dialog.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>());
        dialog.Close();
        await calculator;
        window.Hide();
    }

    /// <summary>The Import DWG/DXF dialog answered like a user: the file picked in its folder, the
    /// mode chosen, Import pressed.</summary>
    private static Task<ImportDwgDxfDialogResult> AnswerImportDialog(ImportDwgDxfDialogViewModel dialog, string folder, string path, bool openMode)
    {
        ImportDwgDxfDialogResult? result = null;
        dialog.RequestClose += closed => result = closed;
        dialog.FolderPath = folder;
        dialog.SelectedFile = dialog.Files.Single(file => file.FullPath == path);
        dialog.IsOpenMode = openMode;
        dialog.ImportCommand.Execute(null);
        return Task.FromResult(result!);
    }

    internal static AppCommandContext Commands(MainWindowViewModel viewModel) => (AppCommandContext)typeof(MainWindowViewModel)
        .GetMethod("BuildCommandContext", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, [false])!;

    internal static async Task Settle(Func<bool>? done = null)
    {
        for (int pass = 0; pass < 20 || (done?.Invoke() == false && pass < 500); pass++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static string Describe(ScEntity entity) => $"{entity.GetType().Name} {entity.LayerName} " + entity switch
    {
        ScLine line => $"{line.Start} {line.End}",
        ScPolyline polyline => $"{polyline.IsClosed} {string.Join(" ", polyline.Vertices)}",
        ScArc arc => $"{arc.Center} {arc.Radius} {arc.StartAngleDegrees} {arc.SweepAngleDegrees}",
        ScCircle circle => $"{circle.Center} {circle.Radius}",
        ScDText text => $"{text.Text} {text.InsertionPoint} {text.Height}",
        ScLeader leader => string.Join(" ", leader.Vertices),
        _ => string.Empty
    };
}
