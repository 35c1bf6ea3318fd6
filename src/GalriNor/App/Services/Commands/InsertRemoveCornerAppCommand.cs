/*
 * Picks an insert or remove action for corners, then starts InsertRemoveCornerCommand with it. The
 * action comes from the argument, or, for UI invocations without one, from a dialog. Command-line
 * use with no argument passes a null action on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Collections;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Models;

namespace GalriNor.App.Services.Commands;

public sealed class InsertRemoveCornerAppCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "INSREMCOR" };

    public string Name => "INSREMCOR";

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        // NormalizeAction returns null for a blank argument and also for text it does not
        // recognize.
        var action = InsertRemoveCornerCommand.NormalizeAction(argument);

        // A non-blank argument that yields null is reported as a cancellation and ends the command
        // without resetting the command line.
        if (!string.IsNullOrWhiteSpace(argument) && action is null)
        {
            context.CommandLine.Record("Command: INSREMCOR cancelled by user.");
            return;
        }

        // Only UI invocations prompt; otherwise a null action reaches the CAD command unchanged.
        if (action is null && context.IsUiCommandInvocation)
        {
            var dialogResult = await context.ShowInsertRemoveCornerActionDialogAsync();
            if (dialogResult is null)
            {
                context.CommandLine.Record("Command: INSREMCOR cancelled by user.");
                context.CommandLine.Reset();
                return;
            }

            // Any dialog action other than Insert becomes "Remove".
            action = dialogResult.Action == InsertRemoveCornerAction.Insert
                ? "Insert"
                : "Remove";
        }

        context.CadCommandManager!.StartCommand(
            new InsertRemoveCornerCommand(
                context.Engine!,
                context.CommandLine,
                context.ActiveNodData,
                action),
            CadToolKind.Text,
            false);
    }
}
