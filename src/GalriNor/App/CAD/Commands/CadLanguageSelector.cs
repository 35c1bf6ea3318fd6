namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Picks the command texts of the current UI language. The texts are not in the source: each
/// entry answers its own name.
/// </summary>
internal static class CadLanguageSelector
{
    /// <summary>
    /// There is one instance, made when the class is first used and never replaced, and every
    /// caller shares it.
    /// </summary>
    public static CadLanguageStrings S { get; } = new();
}

/// <summary>
/// The user's preferences that commands read; the active language strings are those of
/// <see cref="CadLanguageSelector"/>.
/// </summary>
internal static class GlobalClass
{
    /// <summary>
    /// This is also a single shared instance with no setter, so the preferences object cannot be
    /// swapped for another.
    /// </summary>
    public static CadPreferences Preferences { get; } = new();
}

internal sealed class CadPreferences
{
    /// <summary>
    /// Always returns CadLanguageSelector.S, so every path to the language strings reaches the same
    /// object.
    /// </summary>
    public CadLanguageStrings ActiveLanguageStrings => CadLanguageSelector.S;
}

/// <summary>
/// Entries that take arguments are methods and the rest are properties. Every entry answers its own
/// name.
/// </summary>
internal sealed class CadLanguageStrings
{
    public string TinGenerateMeshCommandName() => nameof(TinGenerateMeshCommandName);
    public string TinGenerateMeshStartRunning() => nameof(TinGenerateMeshStartRunning);
    /// <summary>
    /// The argument follows the name after a space. With no argument, null becomes an empty string
    /// and leaves a trailing space: "TinGenerateMeshDefaultName ".
    /// </summary>
    public string TinGenerateMeshDefaultName(object? arg0 = null) => nameof(TinGenerateMeshDefaultName) + " " + arg0;
    public string TinGenerateMeshRegisterEntityProgress() => nameof(TinGenerateMeshRegisterEntityProgress);
    public string TinGenerateMeshUiRefreshComplete() => nameof(TinGenerateMeshUiRefreshComplete);
    /// <summary>
    /// Each argument is appended in order after its own space, and missing ones leave empty gaps.
    /// For example, (12, 3, null, 5) gives "TinGenerateMeshCompletedWithCounts 12 3  5".
    /// </summary>
    public string TinGenerateMeshCompletedWithCounts(object? arg0 = null, object? arg1 = null, object? arg2 = null, object? arg3 = null) => nameof(TinGenerateMeshCompletedWithCounts) + " " + arg0 + " " + arg1 + " " + arg2 + " " + arg3;
    public string TinGenerateMeshShowPromptHint(object? arg0 = null) => nameof(TinGenerateMeshShowPromptHint) + " " + arg0;
    public string TinGenerateMeshCancelled() => nameof(TinGenerateMeshCancelled);
    public string TinGenerateMeshErrorPrefix() => nameof(TinGenerateMeshErrorPrefix);
    public string TextEditCommandName() => nameof(TextEditCommandName);
    public string TextEditPromptInteractive() => nameof(TextEditPromptInteractive);
    public string TextEditPromptBlockForm() => nameof(TextEditPromptBlockForm);
    public string TextEditCancelledNoInput() => nameof(TextEditCancelledNoInput);
    public string TextEditApplied() => nameof(TextEditApplied);
    public string TextEditSelectTextOrCancel() => nameof(TextEditSelectTextOrCancel);
    public string TextEditOpeningMultilineEditor() => nameof(TextEditOpeningMultilineEditor);
    public string TextEditMTextSelectedHint() => nameof(TextEditMTextSelectedHint);
    public string TextEditSelectedTextPromptRaw() => nameof(TextEditSelectedTextPromptRaw);
    public string TextEditUndoSnapshot() => nameof(TextEditUndoSnapshot);

    /// <summary>Entry looked up by key; an entry without text answers its key.</summary>
    public string GetOrNull(string key) => key;

    /// <summary>
    /// These take no arguments. Prefix and suffix entries answer only their name, with no spacing
    /// of their own, so callers joining them to other text supply any separator.
    /// </summary>
    public string RealParcelMultiPickNoParcelHint => nameof(RealParcelMultiPickNoParcelHint);
    public string RealParcelMultiPickSelectedSuffix => nameof(RealParcelMultiPickSelectedSuffix);
    public string RealParcelMultiPickDonePrefix => nameof(RealParcelMultiPickDonePrefix);
    public string RealParcelMultiPickDoneSuffix => nameof(RealParcelMultiPickDoneSuffix);
    public string TextMultipleLinesCommand => nameof(TextMultipleLinesCommand);
    public string TextMTextHint => nameof(TextMTextHint);
    public string TextCanceledNoTextEntered => nameof(TextCanceledNoTextEntered);
    public string TextMTextPickOpposite => nameof(TextMTextPickOpposite);
    public string TextMTextResizeHint => nameof(TextMTextResizeHint);
    public string TextMTextCommitted => nameof(TextMTextCommitted);
    public string TextHeightSetPrefix => nameof(TextHeightSetPrefix);
    public string TextInvalidHeightNoChange => nameof(TextInvalidHeightNoChange);
    public string TextJustificationSetPrefix => nameof(TextJustificationSetPrefix);
    public string TextInvalidJustificationNoChange => nameof(TextInvalidJustificationNoChange);
    public string TextMTextOptionNotAvailable => nameof(TextMTextOptionNotAvailable);
    public string TextRotationSetPrefix => nameof(TextRotationSetPrefix);
    public string TextInvalidRotationNoChange => nameof(TextInvalidRotationNoChange);
    public string TextCurrentStylePrefix => nameof(TextCurrentStylePrefix);
    public string TextInvalidStyleNoChange => nameof(TextInvalidStyleNoChange);
    public string TextWidthSetPrefix => nameof(TextWidthSetPrefix);
    public string TextInvalidWidthFactorNoChange => nameof(TextInvalidWidthFactorNoChange);
    public string TextSpecifyOppositeCorner => nameof(TextSpecifyOppositeCorner);
    public string TextSpecifyMTextHeightPrefix => nameof(TextSpecifyMTextHeightPrefix);
    public string PromptDefaultValueSuffix => nameof(PromptDefaultValueSuffix);
    public string TextSpecifyJustification => nameof(TextSpecifyJustification);
    public string TextSpecifyMTextLeftOption => nameof(TextSpecifyMTextLeftOption);
    public string TextSpecifyRotationPrefix => nameof(TextSpecifyRotationPrefix);
    public string TextSpecifyTextStyle => nameof(TextSpecifyTextStyle);
    public string TextSpecifyEditorWidth => nameof(TextSpecifyEditorWidth);
    public string ParcelCsvEnterFilePathPrompt => nameof(ParcelCsvEnterFilePathPrompt);
    public string ParcelCsvExpectedSchemaHint => nameof(ParcelCsvExpectedSchemaHint);
    public string ParcelCsvFileNotFoundRetry => nameof(ParcelCsvFileNotFoundRetry);
    public string ParcelCsvNeedsThreeVertices => nameof(ParcelCsvNeedsThreeVertices);
    public string ParcelCsvCreated => nameof(ParcelCsvCreated);
}
