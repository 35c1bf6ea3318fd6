using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Commands;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class LotTests
{
    /// <summary>
    /// Three closed polylines (30x20, 30x20, 15x20) are made into lots 1-3 with the lot-info
    /// command, answering its dialog through the view model and picking each outline and its
    /// first corner on the command line; the tech desc along the boundary then lists the three
    /// lots, lot 1 with area 600 and courses 20/30/20/30.
    /// </summary>
    [AvaloniaFact]
    public async Task LotInfoMakesLotsThatTheBoundaryTechDescLists()
    {
        using var home = new UserFolderScope();
        var vm = new MainWindowViewModel(null, null, null, null, null, null, null);
        await MakeLots(vm);

        TechDescBoundaryDialogViewModel? techDesc = null;
        vm.ShowTechDescBoundaryDialogAsync = dialog =>
        {
            techDesc = dialog;
            return Task.FromResult<TechDescBoundaryDialogResult>(null!);
        };
        await vm.StartBoundaryTdAsync();

        Assert.NotNull(techDesc);
        Assert.Equal(["1", "2", "3"], techDesc!.LotNumbers);
        Assert.Equal("1", techDesc.LotNumber);
        Assert.Equal(600d, techDesc.Area);
        // The first row ties the lot to its reference point; the courses follow.
        Assert.Equal(["20", "30", "20", "30"], techDesc.Rows.Skip(1).Take(4).Select(row => row.Distance));
    }

    /// <summary>
    /// Adjoining parcel info run twice on one 30x20 lot with corner monuments and a consolidation
    /// boundary: the second run leaves the monuments and the boundary of the first off the lot
    /// layer, so the drawing still holds one lot and one boundary.
    /// </summary>
    [Fact]
    public void AdjoiningParcelInfoRunTwiceKeepsOneLotAndOneBoundary()
    {
        var document = new GalriNor.App.CAD.Services.CadOpenDocument("Drawing1", 1, new CadImport.ClipboardService());
        var lot = new ScPolyline([new ScPoint(0, 0, 0), new ScPoint(30, 0, 0), new ScPoint(30, 20, 0), new ScPoint(0, 20, 0)], "0", isClosed: true);
        document.Engine.AddEntityWithUndo(lot);
        var snapshot = new AdjoiningParcelInfoDialogSnapshot(false, false, true, false, true, false, "", "1000", "", "1", "", "");

        Assert.True(new Workflows.AdjoiningParcelExecutor().Execute(document.Engine, document.NodSidecarData, lot, snapshot).Succeeded);
        Assert.True(new Workflows.AdjoiningParcelExecutor().Execute(document.Engine, document.NodSidecarData, lot, snapshot).Succeeded);

        var closed = document.Engine.Entities.OfType<ScPolyline>().Where(polyline => polyline.IsClosed).ToList();
        Assert.Equal([lot], closed.Where(polyline => polyline.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase)));
        Assert.Single(closed, polyline => polyline.LayerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A parcel-number label moved above its 30x20 parcel, within its width: the callout's leader
    /// from inside the parcel ends on the bottom edge of the label box, the edge that faces it.
    /// </summary>
    [Fact]
    public void CalloutLeaderFromBelowTheLabelEndsOnTheBoxsBottomEdge()
    {
        var drawing = new CadImport.CadDrawing();
        var boundary = new ScPolyline(
            [new ScPoint(0, 0, 0), new ScPoint(30, 0, 0), new ScPoint(30, 20, 0), new ScPoint(0, 20, 0)], StringTable.LayerBdy(), isClosed: true);
        drawing.AddEntityInternal(boundary);
        var callouts = new Geometry.ParcelLabelCalloutService();
        var label = new ScDText(new ScPoint(15, 40, 0), "1", 2f, StringTable.Wz(), "ByLayer", "ByLayer");
        callouts.ApplyCalloutXData(label, boundary, true);
        drawing.AddEntityInternal(label);

        var settings = GalriNor.App.CAD.Annotation.ParcelLabelCalloutSettings.FromPreferences(null) with { DrawRectangle = true };
        Assert.True(callouts.TryUpdateParcelLabels(drawing, boundary, _ => true, settings));

        var leader = Assert.Single(drawing.Entities.OfType<ScLeader>());
        var box = Assert.Single(drawing.Entities.OfType<ScPolyline>(), polyline => polyline != boundary);
        Assert.True(leader.Start.PreciseY < 20);
        Assert.Equal(box.Vertices.Min(vertex => vertex.PreciseY), leader.End.PreciseY, 3);
    }

    /// <summary>
    /// Syncing lot info on a closed polyline whose XData belongs to another application, with
    /// string items, finds no lot info and leaves that XData as it was.
    /// </summary>
    [Fact]
    public void LotInfoSyncLeavesAnotherApplicationsXDataAlone()
    {
        var polyline = new ScPolyline(
            [new ScPoint(0, 0, 0), new ScPoint(30, 0, 0), new ScPoint(30, 20, 0), new ScPoint(0, 20, 0)], "0", isClosed: true);
        polyline.SetXData(new GalriNor.App.CAD.Models.CadXData
        {
            ApplicationName = "OtherApplication",
            Items = [GalriNor.App.CAD.Models.CadXDataItem.FromString("ROAD"), GalriNor.App.CAD.Models.CadXDataItem.FromString("ASPHALT")]
        });

        Assert.False(ParcelImport.LotInfoBuilder.SyncSidecarLotInfo(null, polyline));
        Assert.Equal("OtherApplication", polyline.XData.ApplicationName);
        Assert.Equal(["ROAD", "ASPHALT"], polyline.XData.Items.Select(item => item.StringValue));
    }

    /// <summary>
    /// The one-process workflow dialog, opened from the main window's handler: clicking the
    /// parcel-structure step and then its lot-info button runs the lot-info workflow, whose
    /// dialog opens; the workflow reports the action finished.
    /// </summary>
    [AvaloniaFact]
    public async Task OneProcessDialogRunsTheSelectedStepsAction()
    {
        using var home = new UserFolderScope();
        var vm = new MainWindowViewModel(null, null, null, null, null, null, null);
        var owner = new Window { Width = 800, Height = 600 };
        owner.Show();
        OneProcessWorkflowDialog? window = null;
        vm.ShowOneProcessWorkflowDialogAsync = dialogViewModel =>
        {
            window = new OneProcessWorkflowDialog(dialogViewModel);
            return window.ShowDialog<bool?>(owner);
        };
        int lotInfoDialogs = 0;
        vm.ShowLotInfoDialogAsync = _ =>
        {
            lotInfoDialogs++;
            return Task.FromResult<LotInfoDialogResult?>(null);
        };
        var context = (AppCommandContext)typeof(MainWindowViewModel)
            .GetMethod("BuildCommandContext", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, [false])!;
        Task workflow = context.ShowOneProcessWorkflowAsync();
        Dispatcher.UIThread.RunJobs();
        var dialog = (OneProcessWorkflowDialogViewModel)window!.DataContext!;

        // The dialog is taller than the headless screen, so its buttons are pressed through the
        // command and parameter they carry.
        Press(window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, dialog.Steps[3].DisplayText)));
        Assert.Equal(3, dialog.SelectedStepIndex);
        Button lotInfo = window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.CommandParameter, OneProcessWorkflowActions.LotInfo));
        Assert.True(lotInfo.IsEffectivelyVisible);
        Press(lotInfo);
        await Settle(() => lotInfoDialogs > 0 && !dialog.IsBusy);

        Assert.Equal(1, lotInfoDialogs);
        Assert.Equal(OneProcessWorkflowActions.LotInfo + StringTable.FNF(), dialog.StatusText);
        window.Close();
        await Settle(() => workflow.IsCompleted);
        Assert.True(workflow.IsCompleted);
    }

    /// <summary>
    /// Title TD on lot 1 of the three lots that the lot-info command makes: Save on the grid
    /// exactly as the program fills it stores the record and answers with the save message.
    /// </summary>
    [AvaloniaFact]
    public async Task TitleTechDescSavesTheGeneratedGrid()
    {
        using var home = new UserFolderScope();
        var vm = new MainWindowViewModel(null, null, null, null, null, null, null);
        await MakeLots(vm);

        var messages = new List<string>();
        vm.ShowMessageAsync = (_, message) =>
        {
            messages.Add(message);
            return Task.CompletedTask;
        };
        int shown = 0;
        string[] reopened = [];
        vm.ShowTitleTechDescDialogAsync = dialog =>
        {
            shown++;
            var closed = new TaskCompletionSource<TitleTechDescDialogResult?>();
            dialog.RequestClose += result => closed.TrySetResult(result);
            if (shown == 1)
            {
                dialog.SelectedLotNumber = "1";
                dialog.SaveCommand.Execute(null);
            }
            else
            {
                reopened = dialog.Rows.Take(5).Select(row => row.To).ToArray();
                dialog.CloseCommand.Execute(null);
            }

            return closed.Task;
        };
        MethodInfo titleTd = typeof(MainWindowViewModel).GetMethod("RunTitleTechDescAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)titleTd.Invoke(vm, null)!;

        // Save returned on the first showing with the save message; opening it again shows the
        // saved lot, whose tie line and closing course both end at corner 1.
        Assert.Equal([StringTable.cCS()], messages);
        await (Task)titleTd.Invoke(vm, null)!;
        Assert.Equal(2, shown);
        Assert.Equal(["1", "2", "3", "4", "1"], reopened);
    }

    /// <summary>
    /// Partition by area 250 of lot 1 (30x20), its dialog answered through the view model: the lot
    /// is picked inside the part to cut off, near its lower-left corner, and the line direction
    /// along its base; the line drawn runs at y = 25/3 across the lot, leaving 250 below it.
    /// </summary>
    [AvaloniaFact]
    public async Task PartitionByAreaCutsTheAreaOffOnThePickedSide()
    {
        using var home = new UserFolderScope();
        var vm = new MainWindowViewModel(null, null, null, null, null, null, null);
        await MakeLots(vm);
        vm.ShowPartitionDialogAsync = dialog =>
        {
            var closed = new TaskCompletionSource<PartitionDialogResult?>();
            dialog.RequestClose += result => closed.TrySetResult(result);
            dialog.MainAreaText = "250";
            dialog.ApplyCommand.Execute(null);
            return closed.Task;
        };
        await vm.StartPartitionAsync();
        foreach (string pick in new[] { "5,5", "0,0", "30,0", "15,4" })
        {
            vm.CommandManager.SubmitInput(pick);
        }

        ScLine cut = Assert.Single(vm.Engine.Entities.OfType<ScLine>());
        Assert.Equal((0d, 30d), (Math.Min(cut.Start.PreciseX, cut.End.PreciseX), Math.Max(cut.Start.PreciseX, cut.End.PreciseX)));
        Assert.Equal(250d, 30 * cut.Start.PreciseY, 3);
        Assert.Equal(250d, 30 * cut.End.PreciseY, 3);
    }

    /// <summary>
    /// The partition dialog's calculator splits 600 into 2, the count is then changed to 3 and Use
    /// result pressed: the main area gets 200, the split of the inputs shown.
    /// </summary>
    [AvaloniaFact]
    public void PartitionCalculatorUsesTheSplitOfTheInputsShown()
    {
        var dialog = new PartitionDialogViewModel(new CadImport.CadDrawing());
        dialog.ShowParcelCalculatorAsync = calculator =>
        {
            var closed = new TaskCompletionSource<ParcelCalculatorResult?>();
            calculator.RequestClose += result => closed.TrySetResult(result);
            calculator.MotherLotAreaText = "600";
            calculator.NumberOfParcelsText = "2";
            calculator.CalculateCommand.Execute(null);
            calculator.NumberOfParcelsText = "3";
            calculator.UseResultCommand.Execute(null);
            return closed.Task;
        };

        dialog.CalculatorCommand.Execute(null);

        Assert.Equal("200.00000", dialog.MainAreaText);
    }

    /// <summary>
    /// Lot 1's number is changed to 1A in the import-file dialog and lot 2 is then picked in the
    /// record list: the edit is kept on lot 1 and lot 2 stays as it was.
    /// </summary>
    [AvaloniaFact]
    public void ImportFileEditStaysOnItsRecordWhenAnotherIsPicked()
    {
        using var home = new UserFolderScope();
        var dialog = new ImportFileDialogViewModel();
        typeof(ImportFileDialogViewModel).GetMethod("SetLotRecords", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(dialog, [new[] { ImportedLot("1"), ImportedLot("2") }]);

        dialog.OcrLotNumber = "1A";
        dialog.SelectedOcrRecord = dialog.OcrRecords[1];

        Assert.Equal(["1A", "2"], dialog.LotRecords.Select(record => record.LotNumber));
        Assert.Equal("2", dialog.OcrLotNumber);
    }

    /// <summary>
    /// Import-file coordinate cells written with a decimal comma on a comma-decimal system keep it
    /// as the decimal mark: eastings 0, 10,5 and 10,5 with northings 0, 0 and 10 give area 52.5.
    /// </summary>
    [Fact]
    public void ImportFileCoordinatesWithADecimalCommaKeepTheirValue()
    {
        var previous = System.Globalization.CultureInfo.CurrentCulture;
        var commaDecimal = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        commaDecimal.NumberFormat.NumberDecimalSeparator = ",";
        commaDecimal.NumberFormat.NumberGroupSeparator = ".";
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = commaDecimal;
            var lot = new ParcelImport.LotRecordBuilder().BuildLotRecord(ImportedLot("1"), "1", "", "", [("1", "0", "0"), ("2", "0", "10,5"), ("3", "10", "10,5")]);

            Assert.Equal([0, 10.5, 10.5], lot.Coordinates.Select(row => row.Easting));
            Assert.Equal(52.5, lot.Area!.Value, 9);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = previous;
        }
    }

    private static GalriNor.App.Models.Parcel.ImportFileLotRecord ImportedLot(string lotNumber) => new()
    {
        LotNumber = lotNumber,
        Coordinates = [new() { CornerNumber = 1, Northing = 0, Easting = 0 }, new() { CornerNumber = 2, Northing = 0, Easting = 10 }, new() { CornerNumber = 3, Northing = 10, Easting = 10 }],
    };

    private static async Task MakeLots(MainWindowViewModel vm)
    {
        foreach (var (left, right) in new[] { (0d, 30d), (30d, 60d), (60d, 75d) })
        {
            vm.Engine.AddEntityWithUndo(new ScPolyline(
                [new ScPoint(left, 0, 0), new ScPoint(right, 0, 0), new ScPoint(right, 20, 0), new ScPoint(left, 20, 0)], "0", isClosed: true));
        }

        var lotNumbers = new Queue<string>(["1", "2", "3"]);
        int shown = 0;
        vm.ShowLotInfoDialogAsync = dialog =>
        {
            shown++;
            var closed = new TaskCompletionSource<LotInfoDialogResult?>();
            // The workflow shows the same view model again, so earlier handlers stay attached.
            dialog.RequestClose += result => closed.TrySetResult(result);
            if (lotNumbers.Count == 0)
            {
                dialog.CloseCommand.Execute(null);
                return closed.Task;
            }

            dialog.LotNumber = lotNumbers.Dequeue();
            dialog.SelectedParcelClass = StringTable.jG();
            dialog.OkCommand.Execute(null);
            return closed.Task;
        };
        Task lotInfo = vm.StartLotInfoAsync();
        string[][] lots = [["0,10", "0,0"], ["45,20", "30,0"], ["75,10", "60,0"]];
        for (int lot = 0; lot < lots.Length; lot++)
        {
            await Settle(() => shown > lot);
            foreach (string pick in lots[lot])
            {
                vm.CommandManager.SubmitInput(pick);
            }
        }

        await Settle(() => lotInfo.IsCompleted);
        Assert.True(lotInfo.IsCompleted);
    }

    private static async Task Settle(Func<bool> done)
    {
        for (int wait = 0; wait < 200 && !done(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }

        Dispatcher.UIThread.RunJobs();
    }

    private static void Press(Button button)
    {
        Assert.True(button.Command!.CanExecute(button.CommandParameter));
        button.Command.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Sum Area in the parcel database dialog on one 250 by 100 lot reports 25000 m2, 2.5000 ha.
    /// </summary>
    [Fact]
    public void ParcelDatabaseSumAreaGivesTheTotalInHectares()
    {
        using var home = new UserFolderScope();
        var drawing = new GalriNor.App.CAD.Services.CadOpenDocument("Drawing1", 1, new CadImport.ClipboardService()).Engine;
        drawing.AddEntityWithUndo(new ScPolyline(
            [new ScPoint(0, 0, 0), new ScPoint(250, 0, 0), new ScPoint(250, 100, 0), new ScPoint(0, 100, 0)], LicenseGuard.ParcelKeys.LotLayer, isClosed: true));
        string? result = null;
        var dialog = new ParcelDatabaseDialogViewModel(drawing, (_, text) =>
        {
            result = text;
            return Task.CompletedTask;
        });

        dialog.SumAreaCommand.Execute(null);
        Assert.Equal("1 selected | 25000 m2 | 2.5000 ha", result);
    }

    /// <summary>
    /// Export in the parcel database dialog on one lot, to a target that cannot be written (a
    /// folder): the dialog reports the export failure instead of letting the error escape.
    /// </summary>
    [AvaloniaFact]
    public void ParcelDatabaseExportToAnUnwritableTargetReportsTheFailure()
    {
        using var home = new UserFolderScope();
        var drawing = new GalriNor.App.CAD.Services.CadOpenDocument("Drawing1", 1, new CadImport.ClipboardService()).Engine;
        drawing.AddEntityWithUndo(new ScPolyline(
            [new ScPoint(0, 0, 0), new ScPoint(250, 0, 0), new ScPoint(250, 100, 0), new ScPoint(0, 100, 0)], LicenseGuard.ParcelKeys.LotLayer, isClosed: true));
        string? title = null;
        var dialog = new ParcelDatabaseDialogViewModel(drawing, null, (caption, _) =>
        {
            title = caption;
            return Task.CompletedTask;
        }, async (_, csv) =>
        {
            await File.WriteAllTextAsync(home.Root, csv);
            return home.Root;
        }, _ => { }, _ => false, () => { });

        dialog.ExportCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Export Failed", title);
    }

    /// <summary>
    /// A boundary whose custom XDATA holds lot "7", a blank claimant and block "3" keeps the block
    /// number and a blank claimant in the drawing analysis.
    /// </summary>
    [Fact]
    public void BoundaryWithBlankClaimantKeepsItsBlockNumber()
    {
        var drawing = new GalriNor.App.CAD.Services.CadOpenDocument("Drawing1", 1, new CadImport.ClipboardService()).Engine;
        var boundary = new ScPolyline(
            [new ScPoint(0, 0, 0), new ScPoint(30, 0, 0), new ScPoint(30, 20, 0), new ScPoint(0, 20, 0)], CloudSync2.ParcelNormalizer.ChangedBoundaryLayer, isClosed: true);
        boundary.SetXData(new GalriNor.App.CAD.Models.CadXData
        {
            ApplicationName = "SeltaNoCustomData",
            Items = [GalriNor.App.CAD.Models.CadXDataItem.FromString("7"), GalriNor.App.CAD.Models.CadXDataItem.FromString(""), GalriNor.App.CAD.Models.CadXDataItem.FromString("3")]
        });
        drawing.AddEntityWithUndo(boundary);

        var parcel = Assert.Single(new CadImport.DrawingAnalyzer().AnalyzeDrawing(drawing, []).Parcels);
        Assert.Equal(("7", "", "3"), (parcel.LotNumber, parcel.Claimant, parcel.BlockNumber));
    }
}
