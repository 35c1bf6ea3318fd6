using System.Reflection;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Selection;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Commands;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using Xunit;
using static GalriNor.Tests.DrawingFileTests;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class DialogHeadlessTests
{
    /// <summary>
    /// Opens the arc-to-segments dialog over an owner window, types a segment count into its value
    /// box and clicks OK: the view model gets the typed value and the dialog closes with it.
    /// </summary>
    [AvaloniaFact]
    public void ArcToSegmentsDialogReturnsTheTypedSegmentCount()
    {
        var owner = new Window { Width = 800, Height = 600 };
        owner.Show();
        var viewModel = new ArcToSegmentsDialogViewModel();
        var dialog = new ArcToSegmentsDialog(viewModel);
        var shown = dialog.ShowDialog<ArcToSegmentsDialogResult?>(owner);
        Dispatcher.UIThread.RunJobs();

        TypeInto(dialog, ValueBox(dialog), "8");
        Assert.Equal("8", viewModel.ValueText);
        Click(dialog, ButtonWithText(dialog, "OK"));

        Assert.True(shown.IsCompleted);
        var result = shown.Result;
        Assert.NotNull(result);
        Assert.Equal(ArcToSegmentsMode.SegmentCount, result!.Options.Mode);
        Assert.Equal(8d, result.Options.Value);
        Assert.True(result.Options.PreserveSourceProperties);
        Assert.False(dialog.IsVisible);
    }

    /// <summary>
    /// A segment count under two is refused: the dialog stays open and shows the view model's
    /// status text.
    /// </summary>
    [AvaloniaFact]
    public void ArcToSegmentsDialogStaysOpenOnATooSmallCount()
    {
        var owner = new Window { Width = 800, Height = 600 };
        owner.Show();
        var viewModel = new ArcToSegmentsDialogViewModel();
        var dialog = new ArcToSegmentsDialog(viewModel);
        var shown = dialog.ShowDialog<ArcToSegmentsDialogResult?>(owner);
        Dispatcher.UIThread.RunJobs();

        TypeInto(dialog, ValueBox(dialog), "1");
        Click(dialog, ButtonWithText(dialog, "OK"));

        Assert.False(shown.IsCompleted);
        Assert.True(dialog.IsVisible);
        Assert.NotEmpty(viewModel.StatusText);
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBox>(), box => box.Text == viewModel.StatusText);
        dialog.Close();
    }

    /// <summary>
    /// The cross-section settings dialog opened over a stored Outer tick style shows Outer in its
    /// tick style box; Inner, the second label style and Down for both label orientations picked
    /// there with Save are what the store reads back and what the reopened dialog shows.
    /// </summary>
    [AvaloniaFact]
    public void CrossSectionSettingsDialogShowsAndStoresThePickedTickStyle()
    {
        using var home = new UserFolderScope();
        Alignment.SupportFileLocator.SetCustomSupportRoot(home.Root);
        var store = new global::App.Validation.CrossSectionConfigStore();
        store.Save(new GalriNor.App.Models.Survey.CrossSectionConfig { TickStyle = 1, DistanceLabelOrientation = 0, ElevationLabelOrientation = 0 });
        var owner = new Window { Width = 800, Height = 600 };
        owner.Show();
        var viewModel = new CrossSectionSettingsDialogViewModel(new global::App.Validation.CrossSectionConfigStore());
        var dialog = new CrossSectionSettingsDialog(viewModel);
        var shown = dialog.ShowDialog<bool>(owner);
        Dispatcher.UIThread.RunJobs();

        ComboBox[] boxes = dialog.GetVisualDescendants().OfType<ComboBox>().ToArray();
        ComboBox tickStyle = boxes[0];
        Assert.Equal(viewModel.TickStyles[1], tickStyle.SelectionBoxItem);
        tickStyle.Focus();
        dialog.KeyPressQwerty(PhysicalKey.ArrowUp, RawInputModifiers.None);
        foreach (ComboBox box in boxes[1..])
        {
            box.Focus();
            dialog.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        }
        // The dialog is taller than the headless screen, so Save is reached by the keyboard.
        ButtonWithText(dialog, "Save").Focus();
        dialog.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        Assert.True(shown.IsCompleted && shown.Result);
        var stored = store.Load();
        Assert.Equal((0, 1, 1, 1), (stored.TickStyle, stored.Style, stored.DistanceLabelOrientation, stored.ElevationLabelOrientation));
        var reopened = new CrossSectionSettingsDialog(new CrossSectionSettingsDialogViewModel(new global::App.Validation.CrossSectionConfigStore()));
        _ = reopened.ShowDialog<bool>(owner);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(
            new object?[] { viewModel.TickStyles[0], viewModel.LabelStyles[1], viewModel.Orientations[1], viewModel.Orientations[1] },
            reopened.GetVisualDescendants().OfType<ComboBox>().Select(box => box.SelectionBoxItem));
        reopened.Close();
        Alignment.SupportFileLocator.SetCustomSupportRoot(string.Empty);
        owner.Close();
    }

    private static TextBox ValueBox(Window dialog) =>
        dialog.GetVisualDescendants().OfType<TextBox>().First(box => box.Text == "1");

    private static Button ButtonWithText(Window dialog, string text) =>
        dialog.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, text));

    internal static void TypeInto(Window window, TextBox box, string text)
    {
        box.Focus();
        box.SelectAll();
        window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    internal static void Click(Window window, Control control)
    {
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The message box every error path shows, through the main window's message callback: it
    /// opens over the main window with the message and its close button, and clicking that button
    /// closes it and completes the call.
    /// </summary>
    [AvaloniaFact]
    public void MessageBoxShowsTheMessageAndReturnsOnItsCloseButton()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var shown = viewModel.ShowMessageAsync!(StringTable.SituationNote(), StringTable.ExternalWorkspaceRootRequired());
        Dispatcher.UIThread.RunJobs();
        Window box = window.OwnedWindows.Single(owned => owned.Title == StringTable.SituationNote());
        Assert.Contains(box.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == StringTable.ExternalWorkspaceRootRequired() && text.IsVisible);
        Button close = Assert.Single(box.GetVisualDescendants().OfType<Button>());
        Assert.Equal(StringTable.Close(), close.Content);
        Assert.False(shown.IsCompleted);

        Click(box, close);

        Assert.True(shown.IsCompletedSuccessfully);
        Assert.False(box.IsVisible);
        window.Hide();
    }

    /// <summary>
    /// Simple sketch: Mother lot no ML-7 and Survey no 123 typed, OK; the sketch opened again shows
    /// Survey no 123, and again after a second OK.
    /// </summary>
    [AvaloniaFact]
    public async Task SimpleSketchKeepsTheTypedSurveyNoOverTwoSaves()
    {
        using var home = new UserFolderScope();
        var (viewModel, window) = await MainWindowWithLine();
        async Task<SimpleSketchDialog> Open()
        {
            _ = Commands(viewModel).ShowSimpleSketchAsync();
            await Settle(() => window.OwnedWindows.OfType<SimpleSketchDialog>().Any());
            return window.OwnedWindows.OfType<SimpleSketchDialog>().Single();
        }
        TextBox After(Window dialog, string label) => dialog.GetVisualDescendants().OfType<StackPanel>().SelectMany(panel => panel.Children.SkipWhile(child => (child as TextBlock)?.Text != label).Skip(1).Take(1)).OfType<TextBox>().First();
        // OK saves and runs the sketch, whose title block message is closed.
        async Task Ok(Window dialog)
        {
            ButtonWithText(dialog, "OK").Focus();
            dialog.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
            await Settle(() => window.OwnedWindows.Any(owned => owned is not SimpleSketchDialog));
            foreach (Window message in window.OwnedWindows.ToList())
            {
                message.Close();
            }

            await Settle();
        }

        SimpleSketchDialog sketch = await Open();
        TypeInto(sketch, After(sketch, "Mother lot no"), "ML-7");
        TypeInto(sketch, After(sketch, "Survey no"), "123");
        await Ok(sketch);
        sketch = await Open();
        Assert.Equal("123", After(sketch, "Survey no").Text);
        await Ok(sketch);
        sketch = await Open();
        Assert.Equal("123", After(sketch, "Survey no").Text);
        sketch.Close();
        window.Hide();
    }

    /// <summary>
    /// PLOT on a drawn line, answered in its windows: the plot window's OK button asks for the
    /// PDF's name in a picker over the plot window, and the name typed there with Save writes the
    /// PDF.
    /// </summary>
    [AvaloniaFact]
    public async Task PlotWindowOkWritesThePdfUnderTheTypedName()
    {
        using var home = new UserFolderScope();
        var (viewModel, window) = await MainWindowWithLine();
        Task plot = Commands(viewModel).ShowPlotDialogAsync();
        await Settle();
        Window plotWindow = window.OwnedWindows.Single(owned => owned.Content is PlotDialog);

        Click(plotWindow, ButtonWithText(plotWindow, "OK"));
        await Settle();
        SaveAsDialogContent picker = plotWindow.GetVisualDescendants().OfType<SaveAsDialogContent>().Single();
        var pickerModel = (SaveAsDialogViewModel)picker.DataContext!;
        pickerModel.SetFolderFromPicker(home.Root, home.Root);
        TypeInto(plotWindow, picker.GetVisualDescendants().OfType<TextBox>().First(box => box.Text == pickerModel.FileName), "site plan");
        Click(plotWindow, picker.GetVisualDescendants().OfType<Button>().First(button => button.IsDefault));
        await Settle(() => window.OwnedWindows.Count > 1);

        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(home.Root, "site plan.pdf")));
        foreach (Window completion in window.OwnedWindows.Where(owned => owned != plotWindow).ToList())
        {
            completion.Close();
        }

        await Settle();
        Assert.True(plot.IsCompleted);
        Assert.DoesNotContain(plotWindow, window.OwnedWindows);
        window.Hide();
    }

    /// <summary>
    /// A page setup "Site" added with scale 1:2 and then saved again under the same, selected name
    /// with 1:5: the plot dialog takes the 1:5 of the new setup.
    /// </summary>
    [AvaloniaFact]
    public async Task PlotPageSetupSavedAgainUnderTheSelectedNameIsApplied()
    {
        using var home = new UserFolderScope();
        string scale = "1:2";
        var plot = new PlotDialogViewModel(new CadDrawing(), "Drawing1", null, (_, _) => Task.CompletedTask, null, null, null, setup =>
        {
            var saved = new TaskCompletionSource<Workflows.DialogCloseCode?>();
            setup.RequestClose += pageSetup => saved.TrySetResult(pageSetup);
            setup.SetupName = "Site";
            setup.SelectedScale = scale;
            setup.SaveCommand.Execute(null);
            return saved.Task;
        }, null);
        await Settle();

        plot.AddPageSetupCommand.Execute(null);
        scale = "1:5";
        plot.AddPageSetupCommand.Execute(null);
        await Settle();

        Assert.Equal(("Site", "1:5", false), (plot.SelectedPageSetup, plot.SelectedScale, plot.FitToPaper));
    }

    /// <summary>
    /// The plot lineweight editor over 0.25 and 0.50 mm: Add with its own "1.00 mm" text, then
    /// Apply, hands back 0.25, 0.5 and 1.
    /// </summary>
    [AvaloniaFact]
    public void PlotLineweightEditorAddsTheWidthTypedWithItsUnit()
    {
        var editor = new PlotLineweightEditorViewModel([0.25, 0.5]);
        IReadOnlyList<double>? applied = null;
        editor.RequestClose += widths => applied = widths;

        editor.AddCommand.Execute(null);
        editor.ApplyCommand.Execute(null);

        Assert.Equal([0.25, 0.5, 1d], applied!);
    }

    /// <summary>
    /// A plot at a fixed scale, not fitted to the paper: one paper millimetre to 100 drawing units
    /// puts a 1000-unit line 10 mm long on the page, and one inch (the plot window's unit) to 100
    /// units puts it 254 mm long.
    /// </summary>
    [Fact]
    public void FixedScalePlotSizesTheDrawingByItsPaperUnit()
    {
        var drawing = new SkiaSharp.SKRect(0, 0, 1000, 10);
        var paper = new SkiaSharp.SKRect(0, 0, 2000, 2000);
        float pointsPerMillimeter = (float)Workflows.PlotLayout.MillimetersToPoints;
        foreach (var (unit, millimeters) in new[] { (new GalriNor.App.Services.Plotting.PlotSettings().PaperUnitName, 10f), ("Inches", 254f) })
        {
            var settings = new GalriNor.App.Services.Plotting.PlotSettings { FitToPaper = false, PaperUnits = 1, ModelUnits = 100, PaperUnitName = unit };
            var placed = Workflows.PlotLayout.TransformRect(Workflows.PlotLayout.ComputeTransform(settings, paper, drawing, pointsPerMillimeter), drawing);
            Assert.Equal(millimeters * pointsPerMillimeter, placed.Width, 1);
        }
    }

    /// <summary>
    /// Survey Database's Add over a tie point file cut short by an earlier save: the add is refused
    /// with a message and the file keeps what it held, rather than being rewritten with the new
    /// record alone.
    /// </summary>
    [AvaloniaFact]
    public void TiePointAddLeavesAnUnreadableTiePointFileAsItWas()
    {
        using var home = new UserFolderScope();
        string path = Path.Combine(home.Root, "tie points.json");
        const string stored = "{\"records\": [{\"surveyProjectNo\": \"PSD-1\", \"monumentName\": \"BLLM 1\", \"northing\": \"1603546.4413\"";
        File.WriteAllText(path, stored);
        string? shown = null;
        var model = new TiePointDatabaseDialogViewModel(new TiePoints.TiePointStore(path), SurveyTiePointSelection.FromValues(null), _ => Task.CompletedTask, (_, _) => Task.FromResult(false), (_, message) => { shown = message; return Task.CompletedTask; });
        (model.SurveyProjectNo, model.MonumentName, model.Northing, model.Easting, model.Latitude) = ("PSD-2", "BLLM 2", "1603546.4413", "553896.7816", "14.5");
        (model.Longitude, model.Province, model.MunCity, model.Projection, model.Bearing) = ("121.5", "Laguna", "Calamba", "PRS92 Zone 3", "N 45 E");

        model.AddCommand.Execute(null);

        Assert.Equal(stored, File.ReadAllText(path));
        Assert.False(string.IsNullOrWhiteSpace(shown));
    }

    /// <summary>
    /// Solar observation, one observation added: Save data with "sun a" typed in its picker writes
    /// sun a.sol, Import data's picker lists it and not a PDF beside it, and the session picked
    /// there with Open brings the observation back after Clear all.
    /// </summary>
    [AvaloniaFact]
    public async Task SolarObservationSavedDataIsListedAndImportedBack()
    {
        using var home = new UserFolderScope();
        var (viewModel, window) = await MainWindowWithLine();
        File.WriteAllText(Path.Combine(home.Root, "notes.pdf"), "%PDF-1.4");
        Task solar = Commands(viewModel).ShowSolarObservationAsync();
        await Settle(() => window.OwnedWindows.OfType<SolarObservationDialog>().Any());
        SolarObservationDialog dialog = window.OwnedWindows.OfType<SolarObservationDialog>().Single();
        var model = (SolarObservationDialogViewModel)dialog.DataContext!;
        Control After(string label) => dialog.GetVisualDescendants().OfType<StackPanel>().SelectMany(panel => panel.Children.SkipWhile(child => (child as TextBlock)?.Text != label).Skip(1).Take(1)).First();
        // The buttons sit below the dialog's visible part, so it is wheeled down before each click.
        void ClickButton(string text)
        {
            dialog.MouseWheel(new Point(dialog.Bounds.Width / 2, 400), new Vector(0, -100));
            Click(dialog, ButtonWithText(dialog, text));
        }

        After("Input position").Focus();
        dialog.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
        TypeInto(dialog, (TextBox)After("Input time"), "2:30:15 PM");
        TypeInto(dialog, (TextBox)After("Input horizontal angle"), "175.44.30");
        ClickButton("Add observation");
        ClickButton("Save data");
        await Settle(() => dialog.GetVisualDescendants().OfType<SaveAsDialogContent>().Any());
        SaveAsDialogContent savePicker = dialog.GetVisualDescendants().OfType<SaveAsDialogContent>().Single();
        var saveModel = (SaveAsDialogViewModel)savePicker.DataContext!;
        saveModel.SetFolderFromPicker(home.Root, home.Root);
        TypeInto(dialog, savePicker.GetVisualDescendants().OfType<TextBox>().First(box => box.Text == saveModel.FileName), "sun a");
        Click(dialog, savePicker.GetVisualDescendants().OfType<Button>().First(button => button.IsDefault));
        await Settle();
        Assert.True(File.Exists(Path.Combine(home.Root, "sun a.sol")));

        ClickButton("Clear all");
        ClickButton("Import data");
        await Settle(() => dialog.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Any());
        OpenScalcPreviewDialogContent openPicker = dialog.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Single();
        var openModel = (OpenScalcPreviewDialogViewModel)openPicker.DataContext!;
        openModel.FolderPath = home.Root;
        await Settle();
        Assert.DoesNotContain(openModel.Files, file => file.DisplayName == "notes.pdf");
        ListBox files = openPicker.GetVisualDescendants().OfType<ListBox>().Single(list => list.Name == "FileListBox");
        Click(dialog, files.ContainerFromItem(openModel.Files.Single(file => file.DisplayName == "sun a.sol"))!);
        dialog.MouseWheel(openPicker.TranslatePoint(new Point(openPicker.Bounds.Width / 2, 20), dialog)!.Value, new Vector(0, -10));
        Click(dialog, openPicker.GetVisualDescendants().OfType<Button>().Single(button => button.Command == openModel.OpenCommand));
        await Settle(() => model.Observations.Count > 0);

        SolarObservationRecord observation = Assert.Single(model.Observations);
        Assert.Equal(("Left Side", "2:30:15 PM", "175.44.30"), (observation.Position, observation.Time, observation.HorizontalAngle));
        ClickButton("Close");
        await solar;
        window.Hide();
    }

    /// <summary>
    /// Batch print blocks on a drawing with two block references, each built as the BLOCK command
    /// builds it: both are plotted, so the completion window opens on the folder holding one PDF
    /// per block in row order.
    /// </summary>
    [AvaloniaFact]
    public async Task BatchPrintBlocksWritesOnePdfPerBlock()
    {
        using var home = new UserFolderScope();
        var (viewModel, window) = await MainWindowWithLine();
        foreach (double x in new[] { 0d, 100d })
        {
            var lot = new ScPolyline([new ScPoint(x, 0, 0), new ScPoint(x + 40, 0, 0), new ScPoint(x + 40, 25, 0)], StringTable.ceP(), isClosed: true);
            viewModel.Engine.AddEntityWithUndo(lot);
            BlockBuilder.InsertBlockWithMode(viewModel.Engine, BlockBuilder.CreateBlockDefinition(viewModel.Engine, "LOT", new ScPoint(x, 0, 0), [lot]), [lot], TextFindScope.Selection, string.Empty);
        }

        Task print = new BatchPrintBlocksCommand().ExecuteAsync(Commands(viewModel), string.Empty);
        await Settle(() => print.IsCompleted || window.OwnedWindows.OfType<ReportCompletionDialog>().Any());

        ReportCompletionDialog completion = Assert.Single(window.OwnedWindows.OfType<ReportCompletionDialog>());
        string folder = Path.GetDirectoryName(((ReportCompletionDialogViewModel)completion.DataContext!).FullPath)!;
        Assert.Equal(["001-LOT.pdf", "002-LOT1.pdf"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.All(Directory.GetFiles(folder), pdf => Assert.StartsWith("%PDF", File.ReadAllText(pdf)));
        completion.Close();
        await print;
        window.Hide();
    }

    /// <summary>
    /// OBJECTPROPERTIES on a line picked on the canvas: the properties window lists its Type,
    /// Layer and StartX rows, and 5.5 typed into StartX with Enter moves the line's start.
    /// </summary>
    [AvaloniaFact]
    public async Task PropertiesWindowListsThePickedLineAndEditsItsStart()
    {
        using var home = new UserFolderScope();
        var (viewModel, window) = await MainWindowWithLine();
        ScLine line = viewModel.Engine.Entities.OfType<ScLine>().Single();
        var pick = viewModel.Engine.Viewport.WorldToScreen(new ScPoint(20, 12.5, 0));
        Control canvas = window.GetVisualDescendants().OfType<GalriNor.App.Services.UI.CadCanvas>().Single();
        Point at = canvas.TranslatePoint(new Point(pick.X, pick.Y), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Commands(viewModel).ShowObjectProperties();
        await Settle();
        ObjectPropertiesWindow properties = window.OwnedWindows.OfType<ObjectPropertiesWindow>().Single();

        Grid Row(string name) => properties.GetVisualDescendants().OfType<Grid>().Single(row => row.Children.OfType<TextBlock>().FirstOrDefault()?.Text == name);
        Assert.Contains(Row("Type").Children.OfType<TextBlock>(), value => value.Text == "Line" && value.IsEffectivelyVisible);
        Assert.Equal(line.LayerName, Row("Layer").Children.OfType<ComboBox>().Single(box => box.IsEffectivelyVisible).SelectedItem);
        TextBox startX = Row("StartX").Children.OfType<TextBox>().Single(box => box.IsEffectivelyVisible);
        TypeInto(properties, startX, "5.5");
        properties.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await Settle();

        Assert.Equal((5.5, 0d, 40d, 25d), (line.Start.PreciseX, line.Start.PreciseY, line.End.PreciseX, line.End.PreciseY));
        properties.Close();
        window.Hide();
    }

    /// <summary>
    /// A picker opened from an embedded panel takes the panel's place; closing it with a value
    /// gives that value and brings the panel back, and the header's close button then closes the
    /// panel with no value and empties the host.
    /// </summary>
    [AvaloniaFact]
    public async Task EmbeddedPanelCoveredByASecondDialogComesBackWhenItCloses()
    {
        using var home = new UserFolderScope();
        var (_, window) = await MainWindowWithLine();
        var view = window.GetVisualDescendants().OfType<MainView>().Single();
        var show = typeof(MainView).GetMethod("ShowEmbeddedControlDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.MakeGenericMethod(typeof(string));
        ContentControl host = view.FindControl<ContentControl>("contentHost")!;
        Border border = view.FindControl<Border>("ViewportBorder")!;
        Task<string> Open(Control content, Action<string>[] closer) =>
            (Task<string>)show.Invoke(view, ["", content, (Action<Action<string>>)(close => closer[0] = close), (Action<Action<string>>)(_ => { }), null, false, false, true])!;
        Action<string>[] closePicker = new Action<string>[1];
        var panel = new TextBlock();
        Task<string> panelShown = Open(panel, new Action<string>[1]);
        await DrawingFileTests.Settle();
        Task<string> pickerShown = Open(new TextBlock(), closePicker);

        closePicker[0]("picked");
        Assert.Equal("picked", await pickerShown);
        Assert.Same(panel, host.Content);
        Assert.True(border.IsVisible);
        await DrawingFileTests.Settle();
        Click(window, view.FindControl<Grid>("minimapGrid")!.GetVisualDescendants().OfType<Button>().Single());
        await DrawingFileTests.Settle(() => panelShown.IsCompleted);
        Assert.True(panelShown.IsCompleted);
        Assert.Null(panelShown.Result);
        Assert.Null(host.Content);
        Assert.False(border.IsVisible);
        window.Hide();
    }

    /// <summary>
    /// With the keypad layout, a panel asked for while a dialog window is open over the main
    /// window gets a window of its own instead of the main window's disabled panel host; closing
    /// it gives its value.
    /// </summary>
    [AvaloniaFact]
    public async Task PanelAskedForUnderADialogWindowGetsItsOwnWindow()
    {
        await WithKeypadUnderADialogWindow(async (view, window) =>
        {
            var show = typeof(MainView).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(m => m.Name == "ShowControlDialog" && m.GetParameters().Length == 9).MakeGenericMethod(typeof(string));
            Action<string>? close = null;
            var content = new TextBlock();
            var shown = (Task<string>)show.Invoke(view, ["", content, (Action<Action<string>>)(c => close = c), (Action<Action<string>>)(_ => { }), null, false, false, false, false])!;
            await Settle();
            Assert.NotSame(window, TopLevel.GetTopLevel(content));
            Assert.Null(view.FindControl<ContentControl>("contentHost")!.Content);
            close!("picked");
            Assert.Equal("picked", await shown);
        });
    }

    /// <summary>
    /// Lot info in its 501 by 499 window scrolls its OK button into view, and OK accepts.
    /// </summary>
    [AvaloniaFact]
    public async Task LotInfoWindowScrollsItsOkButtonIntoView()
    {
        await WithKeypadUnderADialogWindow(async (view, window) =>
        {
            var show = typeof(MainView).GetMethod("ShowLotInfoDialogAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var shown = (Task<LotInfoDialogResult>)show.Invoke(view, [new LotInfoDialogViewModel(new CadNodSidecarData())])!;
            await Settle();
            Window lotInfo = window.OwnedWindows.Last();
            Button ok = ButtonWithText(lotInfo, "OK");
            ok.BringIntoView();
            await Settle();
            Assert.True(ok.TranslatePoint(new Point(0, ok.Bounds.Height), lotInfo)!.Value.Y <= lotInfo.ClientSize.Height);
            Click(lotInfo, ok);
            Assert.Equal(LotInfoDialogAction.Accept, (await shown).Action);
        });
    }

    /// <summary>
    /// In the keypad panel of a 1280 by 800 window, which does not scroll, every button of each
    /// view below, at the size its handler gives, shows whole once brought into view: a hit test
    /// at the middle of each of its edges finds it.
    /// </summary>
    [AvaloniaFact]
    public async Task KeypadPanelsBringEveryButtonIntoReach()
    {
        using var home = new UserFolderScope();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        var (viewModel, window) = await MainWindowWithLine();
        (window.Width, window.Height) = (1280, 800);
        try
        {
            string style = StringTable.ceP();
            foreach (int lot in Enumerable.Range(1, 6))
            {
                viewModel.Engine.AddEntityWithUndo(new ScDText(new ScPoint(0, lot * 10, 0), $"lot {lot}", 2.5f, style, style, style));
            }

            QuickSelectDialogViewModel quickSelect = viewModel.PropertiesPanel.CreateQuickSelect();
            quickSelect.SelectedProperty = SelectionFilterConstants.Text;
            var view = window.GetVisualDescendants().OfType<MainView>().Single();
            var show = typeof(MainView).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Single(m => m.Name == "ShowControlDialog" && m.GetParameters().Length == 9).MakeGenericMethod(typeof(object));
            var views = new (Control Content, double Width, double Height)[]
            {
                (new QuickSelectContent { DataContext = quickSelect }, 570, 520), (new ImportFileDialogContent(), 934, 684), (new LabelParcelNoPanel(), 596, 784),
                (new SimpleSketchDialogContent(), 903, 700), (new SubdivisionCompliancePanel(), 1000, 777), (new AdjoiningParcelPanel(), 820, 600),
                (new TinEditorDialogContent(), 520, 420), (new LotInfoPanel(), 501, 499), (new LabelAreaPanel(), 510, 457),
                (new StandaloneLicenseView(), 997, 760), (new ContourOptionsDialogContent(), 550, 640),
                (new TiePointDatabasePanel(new TiePointDatabaseDialogViewModel(new TiePoints.TiePointStore(Path.Combine(home.Root, "tie points.json")), SurveyTiePointSelection.FromValues(null), _ => Task.CompletedTask, (_, _) => Task.FromResult(false), (_, _) => Task.CompletedTask)), 480, 586)
            };
            foreach (var (content, width, height) in views)
            {
                Action<object>? close = null;
                var shown = (Task<object>)show.Invoke(view, ["", content, (Action<Action<object>>)(c => close = c), (Action<Action<object>>)(_ => { }), new Size(width, height), true, true, false, false])!;
                await Settle();
                foreach (Button button in content.GetVisualDescendants().OfType<Button>().Where(b => b.TemplatedParent == null && b.IsEffectivelyVisible).ToList())
                {
                    button.BringIntoView();
                    Dispatcher.UIThread.RunJobs();
                    AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                    Size size = button.Bounds.Size;
                    foreach (Point point in new[] { new Point(1, size.Height / 2), new Point(size.Width - 1, size.Height / 2), new Point(size.Width / 2, 1), new Point(size.Width / 2, size.Height - 1) })
                    {
                        Assert.True(window.GetVisualsAt(button.TranslatePoint(point, window)!.Value).Any(hit => hit.GetSelfAndVisualAncestors().Contains(button)), $"{content.GetType().Name}: {button.Content}");
                    }
                }

                close!(null!);
                await shown;
            }
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            window.Hide();
        }
    }

    /// <summary>
    /// With the tablet keypad turned off, the object snap settings panel opens in a 376 by 340
    /// window that scrolls its Node box and Apply button into reach: Node ticked and Apply
    /// clicked there change the snap settings.
    /// </summary>
    [AvaloniaFact]
    public async Task KeypadOffObjectSnapWindowReachesNodeAndApply()
    {
        using var home = new UserFolderScope();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        new Platform.SettingsStore().Save(new AppSettings { TabletKeypadEnabled = false });
        var (viewModel, window) = await MainWindowWithLine();
        try
        {
            bool node = viewModel.Engine.OsnapSettings.Node;
            Task shown = Commands(viewModel).ShowObjectSnapSettingsAsync();
            await Settle(() => window.OwnedWindows.Any());
            Window panel = window.OwnedWindows.Single();
            foreach (Control control in new Control[] { panel.GetVisualDescendants().OfType<CheckBox>().Single(box => Equals(box.Content, "Node")), ButtonWithText(panel, "Apply") })
            {
                control.BringIntoView();
                Dispatcher.UIThread.RunJobs();
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Click(panel, control);
            }

            await shown.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(!node, viewModel.Engine.OsnapSettings.Node);
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            window.Hide();
        }
    }

    /// <summary>
    /// With the keypad turned off a panel window is shown without modality, and a delete-folder
    /// question hosted on MainView goes into that window, above the main window, where it can be answered.
    /// </summary>
    [AvaloniaFact]
    public async Task KeypadOffDeleteFolderQuestionGoesIntoTheOpenPanelWindow()
    {
        using var home = new UserFolderScope();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        new Platform.SettingsStore().Save(new AppSettings { TabletKeypadEnabled = false });
        var (viewModel, window) = await MainWindowWithLine();
        try
        {
            Task shown = Commands(viewModel).ShowObjectSnapSettingsAsync();
            await Settle(() => window.OwnedWindows.Any());
            Window panel = window.OwnedWindows.Single();
            var view = window.GetVisualDescendants().OfType<MainView>().Single();
            Task<bool> answer = CustomPickerPanelHost.ConfirmDeleteFolderAsync(view, new Platform.FolderInfo(home.Root, false, false, false));
            await Settle();
            Click(panel, ButtonWithText(panel, "Delete"));
            Assert.True(await answer.WaitAsync(TimeSpan.FromSeconds(10)));
            panel.Close();
            await shown.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            window.Hide();
        }
    }

    /// <summary>
    /// In the keypad layout the TIN editor panel's "Delete triangle" sets the panel and its dimmed
    /// overlay aside, so a click on a triangle picks it: the count goes down by one and the panel
    /// comes back.
    /// </summary>
    [AvaloniaFact]
    public async Task KeypadTinEditorDeletesTheClickedTriangle()
    {
        using var home = new UserFolderScope();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel, Width = 1280, Height = 800 };
        try
        {
            window.Show();
            await Settle();
            var view = window.GetVisualDescendants().OfType<MainView>().Single();
            ContentControl host = view.FindControl<ContentControl>("contentHost")!;
            Border overlay = view.FindControl<Border>("ViewportBorder")!;
            Click(window, overlay.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "\u2715")));
            var points = Enumerable.Range(0, 25).Select(number => new GalriNor.App.Services.Terrain.TinPoint(10 * (number % 5), 10 * (number / 5), 100)).ToList();
            var surface = new GalriNor.App.Services.Terrain.TinSurfaceService().BuildSurface(points, null, new GalriNor.App.Services.Terrain.TinGenerationOptions());
            viewModel.Engine.AddEntityWithUndo(new ScTinSurface(surface, surface.LayerName, StringTable.ceP(), StringTable.ceP(), 0.25f));
            Control canvas = view.FindControl<Control>("cadCanvas")!;
            viewModel.ZoomExtents((float)canvas.Bounds.Width, (float)canvas.Bounds.Height);

            var editing = (Task)typeof(MainWindowViewModel).GetMethod("EditTinSurfaceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null)!;
            await Settle(() => host.Content is TinMeshSelectorDialogContent);
            Click(window, ((Control)host.Content!).GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "OK")));
            await Settle(() => host.Content is TinEditorDialogContent);
            var editor = (TinEditorDialogContent)host.Content!;
            Click(window, editor.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, "Delete triangle")));
            Assert.False(overlay.IsVisible);

            var centre = viewModel.Engine.Viewport.WorldToScreen(new ScPoint(13, 3, 0));
            Point click = canvas.TranslatePoint(new Point(centre.X, centre.Y), window)!.Value;
            Assert.Same(canvas, window.InputHitTest(click));
            window.MouseDown(click, MouseButton.Left);
            window.MouseUp(click, MouseButton.Left);
            await Settle(() => overlay.IsVisible);
            Assert.Equal(31, viewModel.Engine.Entities.OfType<ScTinSurface>().Single().Surface.Triangles.Count);
            Assert.Same(editor, host.Content);
            ((TinEditorDialogViewModel)editor.DataContext!).CloseCommand.Execute(null);
            await editing.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            window.Hide();
        }
    }

    /// <summary>
    /// Enter typed into the command box of a main view shown before its view model is bound, as
    /// single-view start-up does, is taken as a submit key instead of crashing.
    /// </summary>
    [AvaloniaFact]
    public async Task EnterInTheCommandBoxBeforeTheViewModelIsBoundIsTakenAsSubmit()
    {
        using var home = new UserFolderScope();
        var view = new MainView();
        var window = new Window { Content = view, Width = 1280, Height = 800 };
        try
        {
            window.Show();
            await Settle();
            var enter = new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter };
            view.FindControl<TextBox>("DockedCommandBox")!.RaiseEvent(enter);
            await Settle();
            Assert.True(enter.Handled);
        }
        finally
        {
            window.Hide();
        }
    }

    /// <summary>
    /// FIND TEXT on a main view that no window hosts, as in single-view start-up, ends without an
    /// error.
    /// </summary>
    [AvaloniaFact]
    public async Task FindTextOutsideAWindowEndsWithoutAnError()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        _ = new MainView { DataContext = viewModel };

        await Commands(viewModel).ShowFindTextAsync();
    }

    /// <summary>
    /// The conformance report panel's two acknowledgement buttons, confirm and cancel, show
    /// different captions.
    /// </summary>
    [AvaloniaFact]
    public void ConformanceReportPanelCancelButtonIsNotASecondOk()
    {
        var panel = new ConformanceReportPanel(new ConformanceReportDialogViewModel());
        var window = new Window { Content = panel };
        window.Show();

        object?[] captions = [.. panel.GetVisualDescendants().OfType<Button>().Where(button => button.TabIndex is 16 or 17).Select(button => button.Content)];
        Assert.Equal([StringTable.BtnOk(), StringTable.Cancel()], captions);
        window.Hide();
    }

    /// <summary>
    /// With the tablet keypad turned off, the TIN editor's window is out of the way while "Delete
    /// triangle" waits for a pick, so a click on a triangle deletes it, and the window comes back.
    /// </summary>
    [AvaloniaFact]
    public async Task TinEditorWithoutKeypadStepsAsideForThePick()
    {
        using var home = new UserFolderScope();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        new Platform.SettingsStore().Save(new AppSettings { TabletKeypadEnabled = false });
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel, Width = 1280, Height = 800 };
        try
        {
            window.Show();
            await Settle();
            var points = Enumerable.Range(0, 25).Select(number => new GalriNor.App.Services.Terrain.TinPoint(10 * (number % 5), 10 * (number / 5), 100)).ToList();
            var surface = new GalriNor.App.Services.Terrain.TinSurfaceService().BuildSurface(points, null, new GalriNor.App.Services.Terrain.TinGenerationOptions());
            viewModel.Engine.AddEntityWithUndo(new ScTinSurface(surface, surface.LayerName, StringTable.ceP(), StringTable.ceP(), 0.25f));
            Control canvas = window.GetVisualDescendants().OfType<MainView>().Single().FindControl<Control>("cadCanvas")!;
            viewModel.ZoomExtents((float)canvas.Bounds.Width, (float)canvas.Bounds.Height);

            var editing = (Task)typeof(MainWindowViewModel).GetMethod("EditTinSurfaceAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(viewModel, null)!;
            await Settle(() => window.OwnedWindows.Any(owned => owned.GetVisualDescendants().OfType<TinMeshSelectorDialogContent>().Any()));
            Window selector = window.OwnedWindows.Single(owned => owned.GetVisualDescendants().OfType<TinMeshSelectorDialogContent>().Any());
            Click(selector, ButtonWithText(selector, "OK"));
            await Settle(() => window.OwnedWindows.Any(owned => owned.GetVisualDescendants().OfType<TinEditorDialogContent>().Any()));
            Window editor = window.OwnedWindows.Single(owned => owned.GetVisualDescendants().OfType<TinEditorDialogContent>().Any());
            Click(editor, ButtonWithText(editor, "Delete triangle"));
            await Settle();
            Assert.False(editor.IsVisible);

            var centre = viewModel.Engine.Viewport.WorldToScreen(new ScPoint(13, 3, 0));
            Point click = canvas.TranslatePoint(new Point(centre.X, centre.Y), window)!.Value;
            window.MouseDown(click, MouseButton.Left);
            window.MouseUp(click, MouseButton.Left);
            await Settle(() => editor.IsVisible);
            Assert.Equal(31, viewModel.Engine.Entities.OfType<ScTinSurface>().Single().Surface.Triangles.Count);
            Click(editor, ButtonWithText(editor, "Close"));
            await editing.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            window.Hide();
        }
    }

    /// <summary>Runs body over a main window with the keypad layout on and a dialog window open
    /// over it.</summary>
    private static async Task WithKeypadUnderADialogWindow(Func<MainView, MainWindow, Task> body)
    {
        using var home = new UserFolderScope();
        var (_, window) = await MainWindowWithLine();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        var modal = new Window();
        _ = modal.ShowDialog(window);
        try
        {
            await body(window.GetVisualDescendants().OfType<MainView>().Single(), window);
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            modal.Close();
            window.Hide();
        }
    }

    /// <summary>A shown main window, its start-up reminders closed, with a line drawn from 0,0 to
    /// 40,25 through the line command.</summary>
    internal static async Task<(MainWindowViewModel, MainWindow)> MainWindowWithLine()
    {
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        await Settle();
        foreach (Window reminder in window.OwnedWindows.ToList())
        {
            reminder.Close();
        }

        foreach (string input in new[] { StringTable.GetString5323(), "0,0", "40,25", StringTable.GetString16884() })
        {
            viewModel.CommandManager.SubmitInput(input);
        }

        await Settle();
        return (viewModel, window);
    }

    /// <summary>
    /// In the keypad layout the folder picker (SAVE AS's "...") lists folders: a folder typed into
    /// its path box enables Open, and Open gives back that folder.
    /// </summary>
    [AvaloniaFact]
    public async Task KeypadFolderPickerOpensTheTypedFolder()
    {
        using var home = new UserFolderScope();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        try
        {
            var window = new MainWindow { DataContext = new MainWindowViewModel(null, null, null, null, null, null, null) };
            window.Show();
            await Settle();
            var view = window.GetVisualDescendants().OfType<MainView>().Single();
            string folder = Directory.CreateDirectory(Path.Combine(home.Root, "picked")).FullName;
            var shown = (Task<OpenScalcFolderSelection?>)typeof(MainView).GetMethod("ShowOpenFolderDialogAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(view, ["", home.Root, "", ""])!;
            ContentControl host = view.FindControl<ContentControl>("contentHost")!;
            await Settle(() => host.Content is OpenScalcPreviewDialogContent);
            var picker = (OpenScalcPreviewDialogContent)host.Content!;

            TypeInto(window, picker.GetVisualDescendants().OfType<TextBox>().Single(), folder);
            Button open = picker.GetVisualDescendants().OfType<Button>().Single(button => button.Command == ((OpenScalcPreviewDialogViewModel)picker.DataContext!).OpenCommand);
            Assert.True(open.IsEffectivelyEnabled);
            Click(window, open);
            await Settle(() => shown.IsCompleted);
            Assert.Equal(folder, shown.Result?.Path);
            window.Hide();
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
        }
    }

    /// <summary>
    /// In the keypad layout the DWG/DXF panel's Browse shows the file picker in the panel's place;
    /// after a DXF is chosen there the panel comes back, and its Open opens that file.
    /// </summary>
    [AvaloniaFact]
    public async Task ImportPanelOpensTheChosenFileAfterItsOwnBrowse()
    {
        using var home = new UserFolderScope();
        string dxf = Path.Combine(home.Root, "two.dxf");
        File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n11\n3\n21\n4\n0\nLINE\n8\n0\n10\n0\n20\n0\n11\n5\n21\n4\n0\nENDSEC\n0\nEOF\n");
        var (viewModel, window) = await MainWindowWithLine();
        object? baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.Combine(home.Root, StringTable.GetString4400().Trim('/'), "x") + "/");
        try
        {
            ContentControl host = window.GetVisualDescendants().OfType<MainView>().Single().FindControl<ContentControl>("contentHost")!;
            Task shown = Commands(viewModel).ShowImportDwgDxfAsync();
            await Settle(() => host.Content is ImportDwgDxfDialogContent);
            var panel = (ImportDwgDxfDialogContent)host.Content!;
            var dialog = (ImportDwgDxfDialogViewModel)panel.DataContext!;
            dialog.BrowseFolderCommand.Execute(null);
            await Settle(() => host.Content is OpenScalcPreviewDialogContent);
            var picker = (OpenScalcPreviewDialogViewModel)((Control)host.Content!).DataContext!;
            // Highlighted directly: the picker's DWG/DXF filter is hidden wording, so it lists no .dxf here.
            picker.SelectedFile = OpenScalcFileItem.FromFilePath(dxf);
            picker.OpenCommand.Execute(null);
            await Settle(() => host.Content == panel);
            dialog.ImportCommand.Execute(null);
            await Settle(() => shown.IsCompleted);
            Assert.True(shown.IsCompleted);
            Assert.Null(host.Content);
            Assert.Equal(2, viewModel.Engine.Entities.OfType<ScLine>().Count(line => line.End.Y == 4));
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
            window.Hide();
        }
    }

    /// <summary>
    /// OPEN's import window: a second Browse's file is the one kept, and the window's Open opens it.
    /// </summary>
    [AvaloniaFact]
    public async Task ImportWindowOpensTheFileOfTheSecondBrowse()
    {
        using var home = new UserFolderScope();
        string line = "0\nLINE\n8\n0\n10\n0\n20\n0\n11\n3\n21\n4\n";
        File.WriteAllText(Path.Combine(home.Root, "one.dxf"), "0\nSECTION\n2\nENTITIES\n" + line + line + "0\nENDSEC\n0\nEOF\n");
        File.WriteAllText(Path.Combine(home.Root, "two.dxf"), "0\nSECTION\n2\nENTITIES\n" + line + line + line + "0\nENDSEC\n0\nEOF\n");
        var (viewModel, window) = await MainWindowWithLine();
        Task shown = Commands(viewModel).ShowImportDwgDxfAsync();
        await Settle(() => window.OwnedWindows.OfType<ImportDwgDxfDialog>().Any());
        ImportDwgDxfDialog importWindow = window.OwnedWindows.OfType<ImportDwgDxfDialog>().Single();
        var dialog = (ImportDwgDxfDialogViewModel)importWindow.DataContext!;
        foreach (string name in new[] { "one.dxf", "two.dxf" })
        {
            dialog.BrowseFolderCommand.Execute(null);
            await Settle(() => importWindow.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Any());
            var picker = (OpenScalcPreviewDialogViewModel)importWindow.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Single().DataContext!;
            // Highlighted directly: the picker's DWG/DXF filter is hidden wording, so it lists no .dxf here.
            picker.SelectedFile = OpenScalcFileItem.FromFilePath(Path.Combine(home.Root, name));
            picker.OpenCommand.Execute(null);
            await Settle(() => !importWindow.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Any());
        }

        dialog.ImportCommand.Execute(null);
        await Settle(() => shown.IsCompleted);
        Assert.True(shown.IsCompleted);
        Assert.Equal(3, viewModel.Engine.Entities.OfType<ScLine>().Count(entity => entity.End.Y == 4));
        window.Hide();
    }

    /// <summary>
    /// The import panel's image Browse, with no host picker, opens the image file picker: it
    /// starts in the folder last used for images, not the one last used for data sources.
    /// </summary>
    [AvaloniaFact]
    public async Task ImportPanelImageBrowseOpensTheImagePicker()
    {
        using var home = new UserFolderScope();
        string images = Directory.CreateDirectory(Path.Combine(home.Root, "images")).FullName;
        var settings = new Platform.SettingsStore().Load();
        settings.FilePickerLastFolders[GalriNor.App.AppSettingKeys.ImportImageLastFolder] = images;
        settings.FilePickerLastFolders[GalriNor.App.AppSettingKeys.ImportDataSourceLastFolder] = Directory.CreateDirectory(Path.Combine(home.Root, "data")).FullName;
        new Platform.SettingsStore().Save(settings);
        var window = new Window { Content = new ImportFileDialogContent(), Width = 934, Height = 684 };
        window.Show();
        await Settle();

        window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Browse pdf")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Settle(() => window.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Any());
        var picker = (OpenScalcPreviewDialogViewModel)window.GetVisualDescendants().OfType<OpenScalcPreviewDialogContent>().Single().DataContext!;
        Assert.Equal(images, picker.FolderPath);
        Assert.True(picker.IsMultiSelect);
        window.Hide();
    }

    /// <summary>
    /// The main view's save-file picker opens in the folder it is given, with the given file name
    /// in its name box.
    /// </summary>
    [AvaloniaFact]
    public async Task SaveFilePickerStartsInTheGivenFolderWithTheGivenName()
    {
        using var home = new UserFolderScope();
        string folder = Directory.CreateDirectory(Path.Combine(home.Root, "trims")).FullName;
        var (_, window) = await MainWindowWithLine();
        var view = window.GetVisualDescendants().OfType<MainView>().Single();

        _ = view.ShowSaveFileDialogAsync("Save", folder, "plan.trm");
        await Settle(() => window.GetVisualDescendants().OfType<SaveAsDialogContent>().Any());
        var picker = (SaveAsDialogViewModel)window.GetVisualDescendants().OfType<SaveAsDialogContent>().Single().DataContext!;
        Assert.Equal(folder, picker.CurrentFolder);
        Assert.Equal("plan.trm", picker.FileName);
        window.Hide();
    }

    /// <summary>
    /// Align parcel to monuments, shift only: a 10 x 10 parcel is moved onto four monuments 100
    /// units north-east of its corners. The base pair shows no error, the base target is where
    /// the moved corner is drawn, a pick on the moved second corner selects it, and after undo
    /// the base target is back on the corner as drawn.
    /// </summary>
    [AvaloniaFact]
    public void AlignParcelShiftKeepsResultsPicksAndUndoOnTheDrawnParcel()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        ScPoint[] corners = [new(0, 0, 0), new(10, 0, 0), new(10, 10, 0), new(0, 10, 0)];
        var parcel = new ScPolyline(corners, StringTable.ceP(), isClosed: true);
        document.Engine.AddEntityWithUndo(parcel);
        List<ScEntity> monuments = [.. corners.Select(corner => new ScCircle(new ScPoint(corner.X + 100, corner.Y + 100, 0), 0.5f, StringTable.ceP(), "ByLayer", "ByLayer"))];
        monuments.ForEach(document.Engine.AddEntityWithUndo);
        var dialog = new AlignParcelToMonumentsDialogViewModel(new AlignmentBuilder(), document.Engine, document.NodSidecarData);
        dialog.LoadParcelSelection([parcel]);
        dialog.LoadSurveySelection(monuments);

        dialog.SelectedParcelVertex = dialog.ParcelVertices[0];
        dialog.SelectedSurveyPoint = dialog.SurveyPoints[0];
        Assert.Equal(new ScPoint(100, 100, 0), parcel.Vertices[0]);
        Assert.All(dialog.Results, row => Assert.Equal("0", row.Error));
        Assert.Equal(parcel.Vertices[0], dialog.GetParcelBaseTarget());

        dialog.SelectNearestParcelVertex(new ScPoint(110, 100, 0));
        Assert.Same(dialog.ParcelVertices[1], dialog.SelectedParcelVertex);

        dialog.UndoCommand.Execute(null);
        Assert.Equal(corners[1], parcel.Vertices[1]);
        Assert.Equal(parcel.Vertices[1], dialog.GetParcelBaseTarget());
    }
}
