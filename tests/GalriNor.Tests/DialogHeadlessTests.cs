using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using Xunit;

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
}
