/*
 * Immutable positional record that pairs a browser action with a path.
 */
namespace GalriNor.App.ViewModels;

public sealed record DrawingDirectoryBrowserResult(DrawingDirectoryBrowserAction Action, string Path);
