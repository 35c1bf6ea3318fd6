namespace GalriNor.App.Services;

/// <summary>
/// Result returned by the Android folder picker bridge.
/// </summary>
public sealed record AndroidFolderPickerResult(string Uri, string? Bookmark = null);
