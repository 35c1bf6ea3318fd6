using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Editor.Properties;
using GalriNor.App.Models.Selection;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using Xunit;
using static GalriNor.Tests.DialogHeadlessTests;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class PanelBindingTests
{
    /// <summary>
    /// A closed 30x20 lot is exported with the KML export panel: the path and line width typed
    /// into the panel reach the view model, its default button runs the export, and the written
    /// file holds the lot with the typed width and an area of 600.
    /// </summary>
    [AvaloniaFact]
    public async Task KmlExportPanelExportsTheLotToTheTypedPath()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        viewModel.Engine.AddEntityWithUndo(new ScPolyline(
            [new ScPoint(500000, 1600000, 0), new ScPoint(500030, 1600000, 0), new ScPoint(500030, 1600020, 0), new ScPoint(500000, 1600020, 0)], StringTable.ceP(), isClosed: true));
        string path = Path.Combine(home.Root, "lot.kml");
        ExportToKmlDialogViewModel? shown = null;
        viewModel.ShowExportToKmlDialogAsync = dialog =>
        {
            // After an export the command shows the dialog again; that second showing is closed.
            if (shown is not null)
            {
                return Task.FromResult<ExportToKmlDialogResult>(null!);
            }

            shown = dialog;
            var panel = new ExportToKmlPanel(dialog);
            var window = new Window { Content = panel, Width = ExportToKmlPanel.DialogWidth, Height = ExportToKmlPanel.DialogHeight };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var closed = new TaskCompletionSource<ExportToKmlDialogResult>();
            panel.RequestClose += result => closed.TrySetResult(result);
            TypeInto(window, BoxShowing(window, dialog.OutputFilePath), path);
            TypeInto(window, BoxShowing(window, dialog.LineWidth), "3");
            Click(window, window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, StringTable.NT())));
            window.Close();
            return closed.Task;
        };

        await Run(viewModel, "ExportToKmlAsync");

        Assert.Equal((path, "3"), (shown!.OutputFilePath, shown.LineWidth));
        string kml = File.ReadAllText(path);
        Assert.Contains("<width>3</width>", kml);
        Assert.Contains("<value>600.00</value>", kml);
    }

    /// <summary>
    /// Three setting-out points are placed with the create command (its panel's OK on the default
    /// pick-points choice, then picks on the command line); the export panel's Range choice turns
    /// on the start and end boxes, and exporting points 2 to 3 writes just those two.
    /// </summary>
    [AvaloniaFact]
    public async Task SetoutExportPanelWritesTheTypedRange()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        viewModel.ShowCreateSetoutPointsDialogAsync = dialog =>
        {
            var closed = new TaskCompletionSource<CreateSetoutPointsDialogResult>();
            dialog.RequestClose += result => closed.TrySetResult(result);
            var window = new Window { Content = new CreateSetoutPointsPanel(dialog), Width = 500, Height = 600 };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            Click(window, window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, StringTable.Pk())));
            window.Hide();
            return closed.Task;
        };
        await Run(viewModel, "CreateSetoutPointsAsync");
        foreach (string pick in new[] { "5,5", "25,5", "25,15", "", "" })
        {
            viewModel.CommandManager.SubmitInput(pick);
        }

        string path = Path.Combine(home.Root, "range.txt");
        bool rangeEnabled = false;
        viewModel.ShowExportSetoutPointsCompleteDialogAsync = _ => Task.FromResult(ExportSetoutPointsPostExportAction.None);
        viewModel.ShowExportSetoutPointsDialogAsync = dialog =>
        {
            var closed = new TaskCompletionSource<ExportSetoutPointsDialogResult>();
            dialog.RequestClose += result => closed.TrySetResult(result);
            var window = new Window { Content = new ExportSetoutPointsPanel(dialog), Width = 700, Height = 500 };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var boxes = window.GetVisualDescendants().OfType<TextBox>().ToList();
            Click(window, window.GetVisualDescendants().OfType<RadioButton>().ElementAt(1));
            rangeEnabled = boxes[0].IsEffectivelyEnabled && boxes[1].IsEffectivelyEnabled;
            TypeInto(window, boxes[0], "2");
            TypeInto(window, boxes[1], "3");
            TypeInto(window, BoxShowing(window, dialog.OutputFilePath), path);
            Click(window, window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, StringTable.QF())));
            window.Hide();
            return closed.Task;
        };
        await Run(viewModel, "exportSelectedCadEntitiesToSetoutPointsDlsdXmlDialogAsync");

        Assert.True(rangeEnabled);
        Assert.Equal(["2,5.00,25.00,0.000,A,E,,,\"\"", "3,15.00,25.00,0.000,A,E,,,\"\""], File.ReadAllLines(path));
    }

    /// <summary>
    /// A traverse typed into the LDC reconstruction rows: the tie course and the first course get
    /// their bearings, two more courses are typed whole and the tie point goes in its boxes. The
    /// typed rows reach the view model, and Calculate closes the three courses from the tie point:
    /// the area of the right triangle shows and the preview draws its three sides.
    /// </summary>
    [AvaloniaFact]
    public async Task LdcReconstructionRowsTypedInTheGridAreCalculated()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        LdcReconstructionDialogViewModel? shown = null;
        int drawnSides = 0;
        viewModel.ShowLdcReconstructionDialogAsync = dialog =>
        {
            // Close with unsaved rows asks whether to save them and shows the dialog again; that
            // second showing is dismissed.
            if (shown is not null)
            {
                return Task.FromResult<LdcReconstructionDialogResult>(null!);
            }

            shown = dialog;
            var window = new LdcReconstructionDialog(dialog);
            var closed = new TaskCompletionSource<LdcReconstructionDialogResult>();
            dialog.RequestClose += result => closed.TrySetResult(result);
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var grid = window.GetVisualDescendants().OfType<ItemsControl>().First(items => items.ItemsSource == dialog.Rows);
            var rowBoxes = grid.GetVisualDescendants().OfType<TextBox>().ToList();
            var tiePoint = window.GetVisualDescendants().OfType<TextBox>().Except(rowBoxes).ToList();
            TypeInto(window, tiePoint[0], "1000");
            TypeInto(window, tiePoint[1], "2000");
            // Each row holds From, To, Northing, Easting, Ns, Degrees, Minutes, Ew and Distance.
            string?[][] rows =
            [
                [null, null, null, null, "N", "10", "00", "E", "50"],
                [null, null, null, null, "N", "45", "00", "E", "100"],
                ["2", "3", null, null, "S", "45", "00", "E", "100"],
                ["3", "1", null, null, "S", "90", "00", "W", "141.42"],
            ];
            for (int row = 0; row < rows.Length; row++)
            {
                for (int cell = 0; cell < rows[row].Length; cell++)
                {
                    if (rows[row][cell] is string text)
                    {
                        TypeInto(window, rowBoxes[row * 9 + cell], text);
                    }
                }
            }

            // The form is taller than the window, so each button is scrolled into view first.
            Button calculate = window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Calculate"));
            calculate.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            Click(window, calculate);
            drawnSides = window.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().Count(path => path.Data is LineGeometry);
            Button close = window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Close"));
            close.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            Click(window, close);
            return closed.Task;
        };

        await Run(viewModel, "StartLdcReconstructionAsync");

        Assert.Equal(("2", "3", "141.42"), (shown!.Rows[2].From, shown.Rows[2].To, shown.Rows[3].Distance));
        Assert.InRange(double.Parse(shown.Area, CultureInfo.CurrentCulture), 4999.9, 5000.1);
        Assert.Equal(3, shown.PreviewSegments.Count);
        Assert.Equal(3, drawnSides);
    }

    /// <summary>
    /// The one-process workflow dialog, opened from the main window's handler: Next moves to
    /// steps 4, 5 and 6, each showing its title and its grid (LDC, adjoining, traverse), and that
    /// grid's Add grid row adds a row.
    /// </summary>
    [AvaloniaFact]
    public async Task OneProcessStepsShowTheirGridsWithAWorkingAddRow()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        OneProcessWorkflowDialog window = await OpenOneProcess(viewModel);
        var dialog = (OneProcessWorkflowDialogViewModel)window.DataContext!;
        var buttons = window.GetVisualDescendants().OfType<Button>().ToList();
        Button next = buttons.First(button => Equals(button.Content, "Next"));
        var steps = new (string Grid, System.Collections.IList Rows)[] { ("ldc", dialog.LdcRows), ("adjoining", dialog.AdjoiningRows), ("traverse", dialog.TraverseRows) };
        for (int step = 0; step < 3; step++)
        {
            while (dialog.SelectedStepIndex < step + 4)
            {
                next.BringIntoView();
                Dispatcher.UIThread.RunJobs();
                Click(window, next);
            }

            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == dialog.Steps[step + 4].Title);
            Assert.True(window.GetVisualDescendants().OfType<ListBox>().Single(list => list.ItemsSource == steps[step].Rows).IsEffectivelyVisible);
            Button add = buttons.Single(button => Equals(button.CommandParameter, steps[step].Grid) && Equals(button.Content, "Add grid row"));
            Assert.True(add.IsEffectivelyVisible);
            int rows = steps[step].Rows.Count;
            add.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            Click(window, add);
            Assert.Equal(rows + 1, steps[step].Rows.Count);
        }

        window.Hide();
    }

    /// <summary>
    /// The one-process dialog, opened from the main window's handler: values typed in its steps,
    /// picks in the location, area-unit and title-block lists and the cleanup tick are written to
    /// the drawing on Close and come back when the dialog is opened again; a location pick shows
    /// in the Datum box at once.
    /// </summary>
    [AvaloniaFact]
    public async Task OneProcessValuesComeBackWhenTheDialogIsOpenedAgain()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        OneProcessWorkflowDialog window = await OpenOneProcess(viewModel);
        var dialog = (OneProcessWorkflowDialogViewModel)window.DataContext!;
        string[] boxes = ["Mother lot no", "Region", "Partition portion count", "Adjust target area", "Adjoining text", "Traverse starting northing"];
        foreach (string caption in boxes)
        {
            TypeInto(window, BoxAfter(window, caption), caption + " 7");
        }

        void Press(Control control)
        {
            control.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            Click(window, control);
        }

        ListBox ListOf(IReadOnlyList<string> items) => window.GetVisualDescendants().OfType<ListBox>().Single(list => list.ItemsSource == items);
        foreach (var items in new[] { dialog.LocationOptions, dialog.AreaUnits, dialog.TitleBlockOptions })
        {
            ListOf(items).BringIntoView();
            Dispatcher.UIThread.RunJobs();
            Press(ListOf(items).ContainerFromIndex(1)!);
        }

        Assert.Equal((dialog.LocationOptions[1], dialog.AreaUnits[1]), (BoxAfter(window, "Datum").Text, BoxAfter(window, "Partition area unit").Text));
        CheckBox Cleanup() => window.GetVisualDescendants().OfType<CheckBox>().Single(box => Equals(box.Content, "Cleanup and define mother lot"));
        bool ticked = Cleanup().IsChecked != true;
        Press(Cleanup());
        Press(window.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Close")));
        Assert.False(window.IsVisible);

        window = await OpenOneProcess(viewModel);
        dialog = (OneProcessWorkflowDialogViewModel)window.DataContext!;
        Assert.All(boxes, caption => Assert.Equal(caption + " 7", BoxAfter(window, caption).Text));
        Assert.Equal(
            ((object?)dialog.LocationOptions[1], (object?)dialog.AreaUnits[1], (object?)dialog.TitleBlockOptions[1], (bool?)ticked),
            (ListOf(dialog.LocationOptions).SelectedItem, ListOf(dialog.AreaUnits).SelectedItem, ListOf(dialog.TitleBlockOptions).SelectedItem, Cleanup().IsChecked));
        window.Hide();
    }

    /// <summary>
    /// Quick select from the object properties window, with three lines and one of them selected:
    /// the dialog opens on the entire drawing and Include, type Line with Select all counts 3 and
    /// OK selects all 3. Type Text takes DText and MText alike: Text containing "lot" counts the 2
    /// texts that hold it and OK selects those 2.
    /// </summary>
    [AvaloniaFact]
    public void QuickSelectSelectsWhatTheDialogCounts()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        string style = StringTable.ceP();
        ScLine[] lines = [.. Enumerable.Range(0, 3).Select(row => new ScLine(new ScPoint(0, row * 10, 0), new ScPoint(40, row * 10, 0), style, style, style))];
        foreach (ScLine line in lines)
        {
            viewModel.Engine.AddEntityWithUndo(line);
        }

        viewModel.Engine.Selection.SetSelection(viewModel.Engine.Entities, lines[0]);
        DrawingFileTests.Commands(viewModel).ShowObjectProperties();
        (string, ScEntity[]) QuickSelect(string objectType, string property, FilterOperator filterOperator, string value)
        {
            QuickSelectDialogViewModel dialog = viewModel.ObjectPropertiesWindow.CreateQuickSelectViewModel()!;
            dialog.RequestClose = result => viewModel.ObjectPropertiesWindow.ApplyQuickSelect(result);
            dialog.SelectedObjectType = objectType;
            dialog.SelectedProperty = property;
            dialog.SelectedOperator = filterOperator;
            dialog.FilterValue = value;
            string count = dialog.MatchCountText;
            dialog.OkCommand.Execute(null);
            return (count, [.. viewModel.Engine.Selection.SelectedEntities]);
        }

        var (lineCount, lineSelection) = QuickSelect("Line", EntityQuery.PropertyByFeature, FilterOperator.SelectAll, "");
        Assert.Equal($"3{EntityQuery.MatchCountSuffix}", lineCount);
        Assert.Equal<ScEntity>(lines, lineSelection);

        ScText[] texts =
        [
            new ScDText(new ScPoint(0, 40, 0), "lot 1", 2.5f, style, style, style),
            new ScMText(new ScPoint(0, 50, 0), "Lot 2 north", 2.5f, 20f, style, style, style, CadLineWeight.ByLayer),
            new ScDText(new ScPoint(0, 60, 0), "road", 2.5f, style, style, style)
        ];
        foreach (ScText text in texts)
        {
            viewModel.Engine.AddEntityWithUndo(text);
        }

        var (textCount, textSelection) = QuickSelect("Text", SelectionFilterConstants.Text, FilterOperator.Contains, "lot");
        Assert.Equal($"2{EntityQuery.MatchCountSuffix}", textCount);
        Assert.Equal<ScEntity>(texts[..2], textSelection);
    }

    /// <summary>
    /// The report folder browser on a folder of 40 subfolders: scrolled to the last folder, its
    /// row shows in the list above the Open button.
    /// </summary>
    [AvaloniaFact]
    public void ReportFolderBrowserScrollsToTheLastFolder()
    {
        using var home = new UserFolderScope();
        string reports = Path.Combine(home.Root, "reports");
        for (int number = 1; number <= 40; number++)
        {
            Directory.CreateDirectory(Path.Combine(reports, $"lot {number:00}"));
        }

        var panel = new ReportFolderBrowserPanel(new ReportFolderBrowserViewModel(reports, null!, _ => Task.CompletedTask));
        var window = new Window { Content = panel, Width = ReportFolderBrowserPanel.DefaultWidth, Height = ReportFolderBrowserPanel.DefaultHeight };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        ListBox list = panel.GetVisualDescendants().OfType<ListBox>().Single();
        list.ScrollIntoView(39);
        Dispatcher.UIThread.RunJobs();
        Control row = list.ContainerFromIndex(39)!;
        Button open = panel.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Open"));
        Assert.True(row.TranslatePoint(new Point(0, row.Bounds.Height), window)!.Value.Y <= open.TranslatePoint(default, window)!.Value.Y);
        window.Close();
    }

    /// <summary>
    /// The properties panel bounds a quarter arc (90° to 180°, radius 10, either sweep direction)
    /// by the arc itself: the same centre, width and height as the line across its two ends.
    /// </summary>
    [AvaloniaFact]
    public async Task PropertiesPanelBoundsAQuarterArcByTheArcItself()
    {
        using var home = new UserFolderScope();
        var (viewModel, window) = await MainWindowWithLine();
        string style = StringTable.ceP();
        ScEntity[] entities = [new ScLine(new ScPoint(-10, 0, 0), new ScPoint(0, 10, 0), style, style, style, 0f), new ScArc(new ScPoint(0, 0, 0), 10f, 90f, 90f, style, style, style, 0f), new ScArc(new ScPoint(0, 0, 0), 10f, 180f, -90f, style, style, style, 0f)];
        string[] Bounds(ScEntity entity)
        {
            viewModel.Engine.Selection.SetSelection([entity], entity);
            viewModel.RefreshViewState();
            return [.. viewModel.PropertiesPanel.Sections.Single(section => section.Name == Workflows.CadProperties.BoundingBox).Rows.Select(row => row.Value)];
        }

        Assert.Equal(Bounds(entities[0]), Bounds(entities[1]));
        Assert.Equal(Bounds(entities[0]), Bounds(entities[2]));
        window.Hide();
    }

    /// <summary>
    /// The cloud sync panel is shown with no folder warning; a refreshed snapshot that carries a
    /// folder structure warning makes the warning line visible with its text.
    /// </summary>
    [AvaloniaFact]
    public void CloudSyncPanelShowsTheFolderWarningOfARefreshedSnapshot()
    {
        var viewModel = new CloudSyncViewModel();
        var window = new Window { Content = new CloudSyncDialogContent { DataContext = viewModel } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        viewModel.ApplyPanelState(CloudSyncPanelState.Empty with { FolderStructureWarning = "Projects folder missing" });
        Dispatcher.UIThread.RunJobs();

        TextBlock warning = window.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == "Projects folder missing");
        Assert.True(warning.IsVisible);
        window.Close();
    }

    /// <summary>
    /// The one-process dialog, opened from the main window's handler, with adjoining rows "Lot 1"
    /// and "Lot 2" added and the first selected: Move Down swaps the two adjoining parcels.
    /// </summary>
    [AvaloniaFact]
    public async Task OneProcessAdjoiningMoveDownSwapsTheParcels()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        OneProcessWorkflowDialog window = await OpenOneProcess(viewModel);
        var dialog = (OneProcessWorkflowDialogViewModel)window.DataContext!;
        var rows = new List<WorkflowAdjoiningRow>();
        foreach (string lot in new[] { "Lot 1", "Lot 2" })
        {
            dialog.AddGridRowCommand.Execute("adjoining");
            rows.Add(dialog.SelectedAdjoiningRow!);
            rows[^1].AdjoiningParcel = lot;
        }

        dialog.SelectedAdjoiningRow = rows[0];
        Button down = window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.CommandParameter, OneProcessWorkflowActions.AdjoiningDown));
        down.Command!.Execute(down.CommandParameter);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["Lot 2", "Lot 1"], rows.Select(row => row.AdjoiningParcel));
        window.Hide();
    }

    /// <summary>
    /// The project picker on a folder holding a subfolder and a project file: picking the file
    /// starts its preview load, and picking the subfolder while it loads leaves the picker not busy.
    /// </summary>
    [AvaloniaFact]
    public async Task OpenPickerFolderPickDuringAPreviewEndsBusy()
    {
        using var home = new UserFolderScope();
        string folder = Directory.CreateDirectory(Path.Combine(home.Root, "site")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "old"));
        File.WriteAllText(Path.Combine(folder, "lot.scalc"), "{}");
        var picker = new OpenScalcPreviewDialogViewModel(folder);
        picker.SelectedFile = picker.Files.Single(file => file.DisplayName == "lot.scalc");
        Assert.True(picker.IsBusy);
        picker.SelectedFile = picker.Files.Single(file => file.DisplayName == "old");
        await DrawingFileTests.Settle();
        Assert.False(picker.IsBusy);
    }

    /// <summary>
    /// The cloud sign-in status, read from a credential file whose root is a list, whose type is a
    /// number or whose client id is a number, is not ready instead of failing.
    /// </summary>
    [Fact]
    public void CloudStatusOfAMistypedCredentialFileIsNotReady()
    {
        string path = Path.GetTempFileName();
        try
        {
            var auth = new CloudSync.GoogleDriveSync(new CloudSync.CloudCredentialLocator(getEnvironmentVariable: _ => path));
            foreach (string json in new[] { "[]", "{\"type\": 5}", "{\"installed\": {\"client_id\": 1, \"client_secret\": \"s\"}}" })
            {
                File.WriteAllText(path, json);
                Assert.False(auth.GetAuthState().IsConfigured);
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// In the plot style editor, picking "Off" and then "Custom" from the output colour mode list
    /// stores each mode for the selected style and the list keeps showing the picked entry.
    /// </summary>
    [AvaloniaFact]
    public void PlotStyleEditorKeepsThePickedOutputColorMode()
    {
        using var home = new UserFolderScope();
        var viewModel = new PlotStyleEditorViewModel(new PlatformLaunchers.PlotStyleStore(Path.Combine(home.Root, "styles")), "", _ => Task.FromResult<IReadOnlyList<double>>([]));
        var window = new Window { Content = new PlotStyleEditor { DataContext = viewModel } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var modes = window.GetVisualDescendants().OfType<ComboBox>().First(box => box.ItemsSource == viewModel.OutputColorModes);
        modes.SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("NotApplicable", "Off"), (viewModel.SelectedStyle.Style.OutputColor, modes.SelectedItem));
        modes.SelectedIndex = 2;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("#", "Custom"), (viewModel.SelectedStyle.Style.OutputColor[..1], modes.SelectedItem));
        window.Close();
    }

    internal static Task Run(MainWindowViewModel viewModel, string handler) =>
        (Task)typeof(MainWindowViewModel).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!.Invoke(viewModel, null)!;

    /// <summary>Opens the one-process dialog through the main window's handler, shown as a window.</summary>
    private static async Task<OneProcessWorkflowDialog> OpenOneProcess(MainWindowViewModel viewModel)
    {
        OneProcessWorkflowDialog? window = null;
        viewModel.ShowOneProcessWorkflowDialogAsync = dialog =>
        {
            window = new OneProcessWorkflowDialog(dialog);
            window.Show();
            return Task.FromResult<bool?>(null);
        };
        await Run(viewModel, "ShowOneProcessWorkflowAsync");
        Dispatcher.UIThread.RunJobs();
        return window!;
    }

    private static TextBox BoxAfter(Window window, string caption)
    {
        var fields = window.GetVisualDescendants().OfType<StackPanel>().First().Children;
        return (TextBox)fields[fields.IndexOf(fields.OfType<TextBlock>().First(text => text.Text == caption)) + 1];
    }

    private static TextBox BoxShowing(Window window, string text) =>
        window.GetVisualDescendants().OfType<TextBox>().First(box => box.IsEffectivelyVisible && box.Text == text);
}
