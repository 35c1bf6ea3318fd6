namespace GeoEdit0027.Cad.Commands0;

/// <summary>
/// Command-line texts of the TextWidthFactorCommand. The text itself is not in the source: each entry answers its
/// own name.
/// </summary>
internal static class TextWidthFactorCommand
{
    public static string PickText() => nameof(PickText);
    public static string NoEntityFoundPrompt() => nameof(NoEntityFoundPrompt);
    public static string TextEntitiesMatchedSelectionFrame(object? value) => nameof(TextEntitiesMatchedSelectionFrame) + " " + value;
    public static string AdjustedTextPrompt(object? value) => nameof(AdjustedTextPrompt) + " " + value;
    public static string Name() => nameof(Name);
    public static string PickCreatedText() => nameof(PickCreatedText);
    public static string EnterWidthFactorPrompt() => nameof(EnterWidthFactorPrompt);
    public static string WidthFactorPrompt() => nameof(WidthFactorPrompt);
    public static string EnterValidPositiveWidthFactorPrompt() => nameof(EnterValidPositiveWidthFactorPrompt);
    public static string EntityIsNotText() => nameof(EntityIsNotText);
    public static string UseCommandLineSelectionHint() => nameof(UseCommandLineSelectionHint);
    public static string AllLayers() => Localization.StringTable.ChangeTextWidthAllVisibleLayers();
    public static string AllStyles() => Localization.StringTable.ChangeTextWidthAllTextStyles();
}

/// <summary>
/// Command-line texts of the TextTransformCommand. The text itself is not in the source: each entry answers its
/// own name.
/// </summary>
internal static class TextTransformCommand
{
    public static string TextSelectedForEditInPropertiesPanel() => nameof(TextSelectedForEditInPropertiesPanel);
    public static string SelectedEntityIsNotText() => nameof(SelectedEntityIsNotText);
}

/// <summary>
/// Command-line texts of the AddSpacesToTextCommand. The text itself is not in the source: each entry answers its
/// own name.
/// </summary>
internal static class AddSpacesToTextCommand
{
    public static string Name() => nameof(Name);
    public static string PickTextPrompt() => nameof(PickTextPrompt);
    public static string NoTextFoundPrompt() => nameof(NoTextFoundPrompt);
    public static string SpacesAddedPrompt() => nameof(SpacesAddedPrompt);
    public static string NoSpacesAddedPrompt() => nameof(NoSpacesAddedPrompt);
}
