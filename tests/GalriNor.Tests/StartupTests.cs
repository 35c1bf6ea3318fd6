using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.UI;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class StartupTests
{
    /// <summary>
    /// The switch that opens the log folder ends the program with 0 before the UI starts.
    /// </summary>
    [Fact]
    public void OpenLogFolderSwitchReturnsZeroWithoutStartingTheUi()
    {
        using var home = new UserFolderScope();
        Assert.Equal(0, Program.Main([StringTable.dlp()]));
    }

    /// <summary>
    /// The main window as the program builds it (MainWindow over a MainWindowViewModel that makes
    /// its own services) shows the canvas and the command line; a licence-exempt command typed
    /// into the command line runs and is recorded as handled.
    /// </summary>
    [AvaloniaFact]
    public async Task MainWindowShowsCanvasAndRunsATypedExemptCommand()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Single(window.GetVisualDescendants().OfType<CadCanvas>());
        TextBox commandBox = window.GetVisualDescendants().OfType<TextBox>().First(box => box.Name == "DockedCommandBox");
        Assert.True(AppCommandFactory.CreateCommandDispatcher().TryResolve(StringTable.GetString16884(), out CadCommandInfo escape));
        Assert.False(escape.RequiresLicense);

        commandBox.Focus();
        window.KeyTextInput(StringTable.GetString16884());
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(StringTable.GetString16884(), viewModel.CommandLine.InputText);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        for (int wait = 0; wait < 100 && viewModel.CommandLine.ExecutedCommands.Count == 0; wait++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.Equal(string.Empty, viewModel.CommandLine.InputText);
        Assert.Contains(viewModel.CommandLine.ExecutedCommands, item => item.ResolvedCommand == escape.Name && item.Succeeded);
        window.Hide();
    }
}
