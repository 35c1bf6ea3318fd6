/*
 * Immutable record that pairs a chosen folder path with a bookmark string.
 */
namespace GalriNor.App.Models;

public sealed record SaveAsFolderSelection(string FolderPath, string Bookmark);
