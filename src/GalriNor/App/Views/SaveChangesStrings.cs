namespace GalriNor.App.Views;

/// <summary>
/// Texts of the hosted unsaved-changes panel.
/// </summary>
internal static class SaveChangesStrings
{
    public const string NotNow = nameof(NotNow);
}
