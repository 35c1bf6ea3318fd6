/*
 * Holds the metadata for one CAD command in getter-only properties: its name, aliases, handler
 * kind, UI placement, tool and licensing flags. The name and every alias are passed through the
 * same normalization.
 */
using Collections;
using GalriNor.App.Services;

namespace GalriNor.App.Services.Commands;

public sealed class CadCommandInfo
{
    public CadCommandInfo(
        string name,
        CadCommandHandlerKind kind,
        string description,
        IEnumerable<string>? aliases = null,
        string? menuPath = null,
        string? toolbarKey = null,
        string? shortcut = null,
        CadToolKind? tool = null,
        string? viewCommand = null,
        bool isRepeatable = true,
        bool requiresLicense = true,
        string? licenseFeatureName = null)
    {
        Name = NormalizeName(name);
        HandlerKind = kind;
        Description = description;
        // A null alias list yields no aliases. Each alias is normalized, and any that become empty
        // are dropped: "_" turns into "" and is removed, while " zoom_all " becomes "ZOOMALL".
        Aliases = new ListReadOnlyWrapper<string>(new List<string>((aliases ?? Array.Empty<string>())
            .Select(NormalizeName)
            .Where(value => value.Length > 0)));
        MenuPath = menuPath;
        ToolbarKey = toolbarKey;
        KeyboardShortcut = shortcut;
        Tool = tool;
        ViewCommand = viewCommand;
        IsRepeatable = isRepeatable;
        RequiresLicense = requiresLicense;
        LicenseFeatureName = licenseFeatureName;
    }

    public string Name { get; }

    public IReadOnlyList<string> Aliases { get; }

    public CadCommandHandlerKind HandlerKind { get; }

    public string Description { get; }

    public string? MenuPath { get; }

    public string? ToolbarKey { get; }

    public string? KeyboardShortcut { get; }

    public CadToolKind? Tool { get; }

    public string? ViewCommand { get; }

    public bool IsRepeatable { get; }

    public bool RequiresLicense { get; }

    public string? LicenseFeatureName { get; }

    /// <summary>
    /// Yields Name first, then the aliases in their stored order, recomputed on each enumeration.
    /// Duplicates are not removed.
    /// </summary>
    public IEnumerable<string> AllNames
    {
        get
        {
            yield return Name;

            foreach (var alias in Aliases)
            {
                yield return alias;
            }
        }
    }

    /// <summary>
    /// Trims the value, strips underscores and dots, then upper-cases it with invariant rules, so
    /// "view.zoom_all" becomes "VIEWZOOMALL".
    /// </summary>
    public static string NormalizeName(string value)
    {
        return value.Trim()
            .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(".", string.Empty, StringComparison.OrdinalIgnoreCase)
            .ToUpperInvariant();
    }
}
