/*
 * Holds the help text of one command as an immutable object whose constructor turns each optional
 * argument into a non-null value, so readers need no null checks; the two text properties format
 * the alias and related-command lists for display.
 */
namespace GalriNor.App.Models.Help;

public sealed class CommandHelpEntry
{
    public CommandHelpEntry(
        string commandName,
        IEnumerable<string>? aliases = null,
        string? menuPath = null,
        string? category = null,
        string? shortDescription = null,
        string? longDescription = null,
        IEnumerable<string>? usageSteps = null,
        IEnumerable<string>? prompts = null,
        IEnumerable<string>? requiredInputs = null,
        string? output = null,
        IEnumerable<string>? notes = null,
        IEnumerable<string>? relatedCommands = null,
        IEnumerable<string>? examples = null)
    {
        CommandName = commandName;
        // Enumerated once into a new collection, so later changes to the caller's sequence do not
        // reach this entry; null becomes an empty list, as for every list parameter below.
        Aliases = [.. aliases ?? Array.Empty<string>()];
        MenuPath = menuPath ?? string.Empty;
        // Null, empty and whitespace-only categories all become "基本機能"; any other value is kept
        // untrimmed.
        Category = string.IsNullOrWhiteSpace(category) ? "基本機能" : category;
        ShortDescription = shortDescription ?? string.Empty;
        // Only null falls back to ShortDescription, set just above; an empty string stays empty.
        LongDescription = longDescription ?? ShortDescription;
        UsageSteps = [.. usageSteps ?? Array.Empty<string>()];
        Prompts = [.. prompts ?? Array.Empty<string>()];
        RequiredInputs = [.. requiredInputs ?? Array.Empty<string>()];
        Output = output ?? string.Empty;
        Notes = [.. notes ?? Array.Empty<string>()];
        RelatedCommands = [.. relatedCommands ?? Array.Empty<string>()];
        Examples = [.. examples ?? Array.Empty<string>()];
    }

    public string CommandName { get; }

    public IReadOnlyList<string> Aliases { get; }

    public string MenuPath { get; }

    public string Category { get; }

    public string ShortDescription { get; }

    public string LongDescription { get; }

    public IReadOnlyList<string> UsageSteps { get; }

    public IReadOnlyList<string> Prompts { get; }

    public IReadOnlyList<string> RequiredInputs { get; }

    public string Output { get; }

    public IReadOnlyList<string> Notes { get; }

    public IReadOnlyList<string> RelatedCommands { get; }

    public IReadOnlyList<string> Examples { get; }

    /// <summary>
    /// Aliases A and B give "A、B"; an empty list gives "なし", the same as RelatedCommandsText does.
    /// </summary>
    public string AliasesText => Aliases.Count == 0 ? "なし" : string.Join("、", Aliases);

    public string RelatedCommandsText => RelatedCommands.Count == 0 ? "なし" : string.Join("、", RelatedCommands);
}
