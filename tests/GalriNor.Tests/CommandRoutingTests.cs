using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalriNor.App;
using GalriNor.App.Services.Commands;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using Localization;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class CommandRoutingTests
{
    /// <summary>
    /// The standalone-licence command, a licence-exempt registry command handled by an app
    /// command, typed by its registry name into the main window's command line: its handler opens
    /// the standalone-licence dialog, and once that closes the command is recorded as handled.
    /// </summary>
    [AvaloniaFact]
    public async Task LegacyCommandTypedByItsRegistryNameOpensItsDialog()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.True(AppCommandFactory.CreateCommandDispatcher().TryResolve(StringTable.GetString5295(), out CadCommandInfo command));
        Assert.Equal(CadCommandHandlerKind.LegacyPlaceholder, command.HandlerKind);
        // The unlicensed start shows the same dialog as a reminder; it is closed first.
        await CloseReminders(window);

        Assert.Empty(window.OwnedWindows.OfType<StandaloneLicenseDialog>());

        TextBox commandBox = window.GetVisualDescendants().OfType<TextBox>().First(box => box.Name == "DockedCommandBox");
        commandBox.Focus();
        window.KeyTextInput(StringTable.GetString5295());
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        for (int wait = 0; wait < 100 && !window.OwnedWindows.OfType<StandaloneLicenseDialog>().Any(); wait++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        StandaloneLicenseDialog dialog = Assert.Single(window.OwnedWindows.OfType<StandaloneLicenseDialog>());
        dialog.Close();
        for (int wait = 0; wait < 100 && viewModel.CommandLine.ExecutedCommands.All(item => item.ResolvedCommand != command.Name); wait++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.Contains(viewModel.CommandLine.ExecutedCommands, item => item.ResolvedCommand == command.Name && item.Succeeded);
        window.Hide();
    }

    /// <summary>
    /// A toolbar button named by a short entry that no registry command carries (the lot
    /// information button): its handler carries the entry, so pressing the button unlicensed
    /// reaches the licence gate, which refuses it with its message and the licence dialog, and the
    /// run is recorded as refused instead of answering "unknown command".
    /// </summary>
    [AvaloniaFact]
    public async Task ToolbarButtonNamedOnlyByItsHandlerReachesTheLicenceGate()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        string name = StringTable.awD();
        Assert.False(CadCommandRegistry.CreateDefault().TryGetCommand(name, out _));
        // The unlicensed start shows the licence dialog as a reminder; it is closed first.
        await CloseReminders(window);

        Button button = window.GetVisualDescendants().OfType<Button>().First(item => Equals(item.CommandParameter, name));
        button.Command!.Execute(button.CommandParameter);
        for (int wait = 0; wait < 100 && !window.OwnedWindows.OfType<StandaloneLicenseDialog>().Any(); wait++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.StartsWith(name, viewModel.StatusText);
        Assert.Single(window.OwnedWindows.OfType<StandaloneLicenseDialog>()).Close();
        for (int wait = 0; wait < 100 && viewModel.CommandLine.ExecutedCommands.All(item => item.ResolvedCommand != name); wait++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }

        var refused = Assert.Single(viewModel.CommandLine.ExecutedCommands, item => item.ResolvedCommand == name);
        Assert.False(refused.Succeeded);
        Assert.Equal(StringTable.efF(), refused.Result);
        window.Hide();
    }

    /// <summary>
    /// The title technical description command, named only by its handler, typed into the main
    /// window's command line: the dispatcher resolves it and, unlicensed, the licence gate refuses
    /// it with its message and the licence dialog, and the run is recorded as refused.
    /// </summary>
    [AvaloniaFact]
    public async Task TypedTitleTechDescCommandReachesTheLicenceGate()
    {
        using var home = new UserFolderScope();
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        const string name = "SCA.RunTitleTechDesc";
        Assert.True(AppCommandFactory.CreateCommandDispatcher().TryResolve(name, out CadCommandInfo command));
        Assert.Equal(CadCommandHandlerKind.LegacyPlaceholder, command.HandlerKind);
        await CloseReminders(window);

        TextBox commandBox = window.GetVisualDescendants().OfType<TextBox>().First(box => box.Name == "DockedCommandBox");
        commandBox.Focus();
        window.KeyTextInput(name);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await DrawingFileTests.Settle(() => window.OwnedWindows.OfType<StandaloneLicenseDialog>().Any());

        Assert.StartsWith(command.Name, viewModel.StatusText);
        Assert.Single(window.OwnedWindows.OfType<StandaloneLicenseDialog>()).Close();
        await DrawingFileTests.Settle(() => viewModel.CommandLine.ExecutedCommands.Any(item => item.ResolvedCommand == command.Name));

        var refused = Assert.Single(viewModel.CommandLine.ExecutedCommands, item => item.ResolvedCommand == command.Name);
        Assert.False(refused.Succeeded);
        Assert.Equal(StringTable.efF(), refused.Result);
        window.Hide();
    }

    private static async Task CloseReminders(Window window)
    {
        for (int quiet = 0; quiet < 10; quiet++)
        {
            foreach (StandaloneLicenseDialog reminder in window.OwnedWindows.OfType<StandaloneLicenseDialog>().ToList())
            {
                reminder.Close();
                quiet = 0;
            }

            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
