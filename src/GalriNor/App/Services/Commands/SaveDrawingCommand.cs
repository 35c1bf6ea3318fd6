using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Localization;

namespace GalriNor.App.Services.Commands;

public sealed class SaveDrawingCommand : IAppCommand
{
    /// <summary>
    /// No aliases, because the two instances would otherwise need distinct ones.
    /// </summary>
    private readonly IReadOnlyCollection<string> _aliases = Array.Empty<string>();

    /// <summary>
    /// One class serves both save and save as; the flag picks the name and which save routine
    /// runs.
    /// </summary>
    public SaveDrawingCommand(bool saveAs)
    {
        SaveAs = saveAs;
    }

    public string Name => SaveAs ? StringTable.GetString4683() : StringTable.GetString4682();

    public IReadOnlyCollection<string> Aliases => _aliases;

    public bool SaveAs { get; }

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string? argument)
    {
        if (SaveAs)
            await context.SaveDrawingAsAsync();
        else
            await context.SaveDrawingAsync();
    }
}
