/*
 * Registers the FIELDNOTES command (alias FN), which records a heading and hands control to an
 * interactive CAD command. That command is built from the context's engine, active NOD data,
 * command line and active document path, plus one drawing builder that is shared by every run of
 * this instance.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Validation;
using Collections;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.Services.Commands;

public sealed class FieldNotesAppCommand : IAppCommand
{
    /// <summary>
    /// Created once and passed to every FieldNotesCommand this instance starts.
    /// </summary>
    private readonly FieldNotesDrawingBuilder _fieldNotesService = new();
    private readonly IReadOnlyCollection<string> _aliases = new[] { "FN" };

    public string Name => "FIELDNOTES";

    public IReadOnlyCollection<string> Aliases => _aliases;

    /// <summary>
    /// ExecuteAsync dereferences both the engine and the command manager with !, so both must be
    /// present for the command to run.
    /// </summary>
    public bool CanExecute(AppCommandContext context) => context.Engine is not null && context.CadCommandManager is not null;

    public Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        context.CommandLine.Record("Field Notes");

        // Only starts the CAD command and returns at once; the interactive work continues under
        // the command manager after this task completes.
        context.CadCommandManager!.StartCommand(
            new FieldNotesCommand(
                context.Engine!,
                context.ActiveNodData,
                context.CommandLine,
                _fieldNotesService,
                context.GetActiveDocumentPath()),
            CadToolKind.Text,
            false);

        return Task.CompletedTask;
    }
}
