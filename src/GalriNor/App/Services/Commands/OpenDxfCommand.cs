/*
 * Opens a DXF file whose path comes from the argument or, when the argument is blank, from a file
 * picker, then loads it sized to the current canvas.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.Services.Commands;

public sealed class OpenDxfCommand : IAppCommand
{
    private readonly IReadOnlyCollection<string> _aliases = new[] { "open", "openDXF" };

    public string Name => StringTable.GetString4681();

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        // Surrounding double quotes are trimmed so a quoted path with spaces works, e.g. "my
        // plan.dxf" becomes my plan.dxf.
        var path = string.IsNullOrWhiteSpace(argument)
            ? await context.PickDxfFileAsync()
            : argument!.Trim('"');

        // A blank path, such as a dismissed picker, ends the command after a cancel note and
        // before the canvas size is read.
        if (string.IsNullOrWhiteSpace(path))
        {
            context.CommandLine.Record("OPEN cancelled.");
            return;
        }

        var (width, height) = context.GetCanvasSize();
        context.CommandLine.Record("Opening DXF…");
        await context.OpenDxfAsync(path, width, height);
    }
}
