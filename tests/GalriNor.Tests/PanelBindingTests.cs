using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.CAD.Entities;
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

    private static Task Run(MainWindowViewModel viewModel, string handler) =>
        (Task)typeof(MainWindowViewModel).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!.Invoke(viewModel, null)!;

    private static TextBox BoxShowing(Window window, string text) =>
        window.GetVisualDescendants().OfType<TextBox>().First(box => box.IsEffectivelyVisible && box.Text == text);
}
