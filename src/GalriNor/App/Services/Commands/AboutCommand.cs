using System.Collections.Generic;
using System.Threading.Tasks;
using Platform;

namespace GalriNor.App.Services.Commands;

/// <summary>
/// Shows the product name, version, channel and build date of the running program.
/// </summary>
public sealed class AboutCommand : IAppCommand
{
    /// <summary>
    /// The command's only alias is its own name.
    /// </summary>
    private readonly IReadOnlyCollection<string> aliases = new[] { CommandNames.About };

    public string Name => CommandNames.About;
    public IReadOnlyCollection<string> Aliases => aliases;

    public bool CanExecute(AppCommandContext context) => true;

    public Task ExecuteAsync(AppCommandContext context, string argument)
    {
        // Version details are loaded on each run, not cached.
        AppVersionInfo info = AppInfoProvider.Load();
        // The product name appears both as the title and at the start of the three-line body.
        return context.ShowMessageAsync(
            info.ProductName,
            $"{info.ProductName} {info.EffectiveDisplayVersion}\n{info.Channel} {info.BuildDate}\n{info.RuntimeIdentifier}");
    }
}
