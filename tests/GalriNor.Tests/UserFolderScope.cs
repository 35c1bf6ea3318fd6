using Xunit;

namespace GalriNor.Tests;

/// <summary>
/// Points HOME and the XDG data/config folders, which .NET reads for the special folders on
/// Linux, at a fresh temp folder, and puts them back on dispose. Tests that use it share one
/// collection so they never run at the same time.
/// </summary>
internal sealed class UserFolderScope : IDisposable
{
    private static readonly string[] Variables = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    private readonly Dictionary<string, string?> _saved = new();

    public UserFolderScope()
    {
        // The log settles its folder on first use; settle it first so it stays out of the temp
        // folder, which is deleted on dispose.
        _ = CloudSync2.AppLogger.LogDirectory;
        Root = Directory.CreateTempSubdirectory("galrinor_home_").FullName;
        foreach (string name in Variables)
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
        }

        // .NET reports a special folder only when it exists, so both are created.
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, ".config")).FullName);
    }

    public string Root { get; }

    public void Dispose()
    {
        foreach ((string name, string? value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(Root, recursive: true);
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UserFolderCollection
{
    public const string Name = "User folders";
}
