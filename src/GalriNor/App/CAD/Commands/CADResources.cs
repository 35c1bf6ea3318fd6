namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Texts of the CAD commands that are not in StringTable. The text itself is not in the source: each display entry answers its own name.
/// </summary>
internal static class CADResources
{
    /// <summary>
    /// Values come from nameof, so renaming a member also changes the text it yields.
    /// </summary>
    public const string MatchPropertiesCommandName = nameof(MatchPropertiesCommandName);
    public const string CommandMatchPropertiesStartPrompt = nameof(CommandMatchPropertiesStartPrompt);
    public const string CommandMatchPropertiesSelectSourcePrompt = nameof(CommandMatchPropertiesSelectSourcePrompt);
    public const string CommandFeedbackNoObjectWithinToleranceRetry = nameof(CommandFeedbackNoObjectWithinToleranceRetry);
    public const string CommandMatchPropertiesSelectTargetsPrompt = nameof(CommandMatchPropertiesSelectTargetsPrompt);
    public const string CommandFeedbackMatchPropertiesRequireSource = nameof(CommandFeedbackMatchPropertiesRequireSource);
    public const string CommandFeedbackSelectOneObjectOrWindow = nameof(CommandFeedbackSelectOneObjectOrWindow);
    public const string CommandFeedbackNoCompatiblePropertiesTargets = nameof(CommandFeedbackNoCompatiblePropertiesTargets);
    /// <summary>
    /// This is the only template in the class: the name, a space, then "{0}". Pass it to
    /// string.Format with one argument; a count of 3 gives "CommandFeedbackMatchPropertiesApplied
    /// 3". Formatting it with no argument throws FormatException.
    /// </summary>
    public const string CommandFeedbackMatchPropertiesApplied = nameof(CommandFeedbackMatchPropertiesApplied) + " {0}";
    public const string BreakCommandName = nameof(BreakCommandName);
    public const string CommandBreakSelectEntityPrompt = nameof(CommandBreakSelectEntityPrompt);
    public const string CommandReGetPoint = nameof(CommandReGetPoint);
    public const string CommandBreakFirstPointPrompt = nameof(CommandBreakFirstPointPrompt);
    public const string CommandBreakSecondPointPrompt = nameof(CommandBreakSecondPointPrompt);
    public const string AdjoiningParcelLinesCommandName = nameof(AdjoiningParcelLinesCommandName);
    public const string CommandAdjoiningParcelLinesSelectLinePrompt = nameof(CommandAdjoiningParcelLinesSelectLinePrompt);
    public const string CommandAdjoiningParcelLinesCancelled = nameof(CommandAdjoiningParcelLinesCancelled);
    public const string CommandAdjoiningParcelLinesInvalidSelection = nameof(CommandAdjoiningParcelLinesInvalidSelection);
    public const string CommandAdjoiningParcelLinesSelectionFailed = nameof(CommandAdjoiningParcelLinesSelectionFailed);
    public const string CommandAdjoiningParcelLinesPickPointPrompt = nameof(CommandAdjoiningParcelLinesPickPointPrompt);
    public const string CommandAdjoiningParcelLinesDragPreview = nameof(CommandAdjoiningParcelLinesDragPreview);
    public const string CommandAdjoiningParcelLinesZeroLengthLine = nameof(CommandAdjoiningParcelLinesZeroLengthLine);
    public const string BreakAtPointCommandName = nameof(BreakAtPointCommandName);
    public const string CommandBreakAtPointSelectEntityPrompt = nameof(CommandBreakAtPointSelectEntityPrompt);
    public const string CommandBreakAtPointMapPointPrompt = nameof(CommandBreakAtPointMapPointPrompt);
}
