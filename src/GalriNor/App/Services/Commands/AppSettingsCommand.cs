/*
 * Opens the app settings through the command context, answering to four names including
 * system-settings variants, and is always executable.
 */
using System.Threading.Tasks;

namespace GalriNor.App.Services.Commands;

public sealed class AppSettingsCommand : IAppCommand
{
    /// <summary>
    /// The primary Name is listed here as well, so it counts among the aliases.
    /// </summary>
    private readonly IReadOnlyCollection<string> aliases = new[]
    {
        CommandNames.AppSettings,
        CommandNames.SystemSettings,
        CommandNames.OpenAppSettings,
        CommandNames.OpenSystemSettings
    };

    public string Name => CommandNames.AppSettings;
    public IReadOnlyCollection<string> Aliases => aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public async Task ExecuteAsync(AppCommandContext context, string argument)
    {
        await context.ShowAppSettingsAsync();
    }
}
