namespace GalriNor.App.Views;

/// <summary>
/// Names that the main view gives its hosted dialogs.
/// </summary>
internal static class ShellUiText
{
    /// <summary>
    /// Lookups match these values, not the constant names, so renaming a constant is harmless but
    /// editing a string is not.
    /// </summary>
    internal static class AutomationIds
    {
        public const string AuthorityToPrintDialog = "AuthorityToPrintDialog";
        public const string BdryEncoderDialog = "BdryEncoderDialog";
        public const string BlockSelectionModeDialog = "BlockSelectionModeDialog";
        public const string BuildingPadDialog = "BuildingPadDialog";
        public const string CalloutLabelDialog = "CalloutLabelDialog";
        public const string CenterParcelLabelDialog = "CenterParcelLabelDialog";
        public const string ChangeTextWidthFactorDialog = "ChangeTextWidthFactorDialog";
    }
}
