using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CadImport;
using Checks;
using Core;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Commands;
using GalriNor.App.Services.Licensing;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;
using LicenseGuard;
using Localization;
using Xunit;

namespace GalriNor.Tests;

[Collection(UserFolderCollection.Name)]
public class CommandLineTests
{
    /// <summary>
    /// On an open document's canvas model, typed LINE starts the command and a typed coordinate
    /// becomes the chain's first point; a malformed coordinate is reported and leaves it; the next
    /// point adds a line with a handle; after
    /// ESC, a word that is no command is echoed as unknown.
    /// </summary>
    [Fact]
    public void TypedLineTakesTypedPointsAndUnknownWordsAreReported()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        CadInputController input = document.CommandManager;

        input.SubmitInput(StringTable.GetString5323());
        Assert.True(input.IsUserCommandActive);
        input.SubmitInput("3,4.5");
        Assert.Equal((3d, 4.5d), (input.SnapReferencePoint!.Value.PreciseX, input.SnapReferencePoint.Value.PreciseY));
        input.SubmitInput("3,x");
        Assert.Equal(PointInputMessages.MfPointBadInput, document.CommandLine.History[^1]);
        Assert.Equal(3d, input.SnapReferencePoint!.Value.PreciseX);
        input.SubmitInput("6,8.5");
        var line = Assert.IsType<ScLine>(Assert.Single(document.Engine.Entities));
        Assert.Equal((3d, 4.5d, 6d, 8.5d), (line.Start.PreciseX, line.Start.PreciseY, line.End.PreciseX, line.End.PreciseY));
        Assert.False(string.IsNullOrEmpty(line.Handle));

        input.SubmitInput(StringTable.GetString16884());
        Assert.False(input.IsUserCommandActive);
        input.SubmitInput("qqzx");
        Assert.Equal(StringTable.GetString18916() + "qqzx", document.CommandLine.History[^1]);
        Assert.Single(document.Engine.Entities);
    }

    /// <summary>
    /// A relative polar entry whose bearing is only a quadrant pair, "@10<NE", is rejected as a
    /// bad polar entry instead of throwing.
    /// </summary>
    [Fact]
    public void QuadrantOnlyPolarBearingIsRejected()
    {
        var result = CadPointParser.ParseInput("@10<NE", new ScPoint(0d, 0d));
        Assert.False(result.Success);
        Assert.Equal(PointInputMessages.MfPointBadPolar, result.ErrorMessage);
    }

    /// <summary>
    /// Through the main window's command dispatcher, with the licence gate unlicensed: LINE, which
    /// requires a licence, is refused and reported with the gate's result and starts nothing; the
    /// licence-exempt ESC runs its handler; an unknown name is reported as not handled.
    /// </summary>
    [Fact]
    public async Task DispatcherRefusesLicensedCommandsRunsExemptOnesAndReportsUnknownNames()
    {
        using var home = new UserFolderScope();
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        var gate = new LicenseGate(new LicenseService(null, null, null, null, null, null), null, null);
        await gate.InitializeAsync();
        var reported = new List<(CadCommandInfo Command, LicenseGateResult Result)>();
        var recorded = new List<(string Name, bool Handled)>();
        int cancels = 0;
        AppCommandContext context = CreateContext(new Dictionary<string, object>
        {
            [nameof(AppCommandContext.Engine)] = document.Engine,
            [nameof(AppCommandContext.CadCommandManager)] = document.CommandManager,
            [nameof(AppCommandContext.CommandLine)] = document.CommandLine,
            [nameof(AppCommandContext.ActiveNodData)] = document.NodSidecarData,
            [nameof(AppCommandContext.CheckCommandLicenseAsync)] = (Func<CadCommandInfo, Task<LicenseGateResult>>)(command => gate.EvaluateAsync(command)),
            [nameof(AppCommandContext.ReportLicenseRequiredAsync)] = (Func<CadCommandInfo, LicenseGateResult, Task>)((command, result) =>
            {
                reported.Add((command, result));
                return Task.CompletedTask;
            }),
            [nameof(AppCommandContext.RecordCommandExecution)] = (Action<string, string, bool, string>)((_, name, handled, _) => recorded.Add((name, handled))),
            [nameof(AppCommandContext.CancelCurrentCommandFromEscAsync)] = (Func<Task>)(() =>
            {
                cancels++;
                return Task.CompletedTask;
            }),
            [nameof(AppCommandContext.RefreshShell)] = (Action)(() => { }),
            [nameof(AppCommandContext.InvalidateCanvas)] = (Action)(() => { }),
            [nameof(AppCommandContext.RequestViewCommand)] = (Action<string>)(_ => { }),
        });
        CadCommandDispatcher dispatcher = AppCommandFactory.CreateCommandDispatcher();

        await dispatcher.ExecuteAsync(StringTable.GetString5323(), context);
        var (refusedCommand, refusal) = Assert.Single(reported);
        Assert.True(refusedCommand.RequiresLicense);
        Assert.False(refusal.IsAllowed);
        Assert.Equal((refusedCommand.Name, false), recorded[^1]);
        Assert.False(document.CommandManager.IsUserCommandActive);
        Assert.Empty(document.Engine.Entities);

        Assert.True(dispatcher.TryResolve(StringTable.GetString16884(), out CadCommandInfo escape));
        Assert.False(escape.RequiresLicense);
        await dispatcher.ExecuteAsync(StringTable.GetString16884(), context);
        Assert.Equal(1, cancels);
        Assert.Equal((escape.Name, true), recorded[^1]);
        Assert.Single(reported);

        await dispatcher.ExecuteAsync("qqzx", context);
        Assert.False(recorded[^1].Handled);
        Assert.Equal(StringTable.efA() + "QQZX", document.CommandLine.History[^1]);
        Assert.Single(reported);
    }

    /// <summary>
    /// The save-partial-selection command on an open document's command manager, with a line
    /// picked and Enter typed, when the save fails on a write error: the failure and its message
    /// are written to the command history, and the command still ends.
    /// </summary>
    [Fact]
    public void SavePartialSelectionReportsAFailedSave()
    {
        var document = new CadOpenDocument("Drawing1", 1, new ClipboardService());
        document.Engine.AddEntityInternal(new ScLine(new ScPoint(0d, 0d), new ScPoint(10d, 0d), "0", "WHITE", "CONTINUOUS"));
        document.Engine.Viewport.SetView(20.0, 0.0, 0.0);
        var command = new GalriNor.App.CAD.Commands.SavePartialSelectionCommand(document.Engine, document.CommandLine, _ => Task.FromException(new IOException("disk full")));
        document.CommandManager.StartCommand(command, Collections.CadToolKind.Text);
        document.CommandManager.HandlePointPick(new ScPoint(5d, 0d));
        document.CommandManager.SubmitInput("");

        Assert.Contains(StringTable.FfR() + "disk full", document.CommandLine.History);
        Assert.True(command.IsComplete);
    }

    /// <summary>
    /// In the text style dialog, a style name typed key by key, with a space and starting with
    /// another style's name, is kept as typed once the name box is left.
    /// </summary>
    [AvaloniaFact]
    public void TextStyleNameTypedKeyByKeyIsKeptAsTyped()
    {
        var viewModel = new TextStyleDialogViewModel([new CadTextStyle("STANDARD"), new CadTextStyle("Notes")], "STANDARD");
        var window = new TextStyleDialog(viewModel);
        window.Show();
        viewModel.SelectedStyle = viewModel.Styles[1];
        Dispatcher.UIThread.RunJobs();
        TextBox[] boxes = [.. window.GetVisualDescendants().OfType<TextBox>().Where(box => box.IsVisible)];
        boxes[0].Focus();
        boxes[0].SelectAll();

        foreach (char key in "Standard Bold")
        {
            window.KeyTextInput(key.ToString());
        }

        boxes[2].Focus();

        Assert.Equal(("Standard Bold", "Standard Bold"), (viewModel.Styles[1].Name, boxes[0].Text));
        window.Hide();
    }

    /// <summary>
    /// The cloud status of a sync folder whose two files are as last uploaded shows nothing
    /// pending, though the manifest was saved again after its own hash was recorded, as upload does.
    /// </summary>
    [Fact]
    public void CloudStatusAfterAnUploadShowsNothingPending()
    {
        using var home = new UserFolderScope();
        string root = Path.Combine(home.Root, "sync");
        new CloudSync.CloudFolderValidator().EnsureFolderStructure(root);
        var store = new CloudSync.SyncStateStore();
        var manifest = new CloudSync2.SyncDatabase();
        void Track(string path)
        {
            string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            manifest.Files[relative] = new CloudSync2.TrackedFile { RelativePath = relative, Hash = store.GetManifestDirectory(path), Size = new FileInfo(path).Length };
        }

        foreach (string path in new[] { Path.Combine(root, "a.txt"), Path.Combine(root, CloudSync.SeltaNoManagedFolders.Projects, "b.txt") })
        {
            File.WriteAllText(path, path);
            Track(path);
        }

        store.SaveManifest(root, manifest);
        Track(store.GetManifestPath(root));
        store.SaveManifest(root, manifest);

        Assert.Equal(0, new CloudSync.CloudProjectService().ResolveProject(root).PendingFiles);
    }

    /// <summary>
    /// The context has dozens of required hooks for dialogs; the dispatcher paths used here need
    /// only the ones given, so the rest stay unset.
    /// </summary>
    private static AppCommandContext CreateContext(Dictionary<string, object> members)
    {
        var context = (AppCommandContext)RuntimeHelpers.GetUninitializedObject(typeof(AppCommandContext));
        foreach ((string name, object value) in members)
        {
            typeof(AppCommandContext).GetProperty(name)!.SetValue(context, value);
        }

        return context;
    }
}
