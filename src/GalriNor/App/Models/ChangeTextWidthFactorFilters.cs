/*
 * Holds two const strings, which are compiled into callers, so changes require rebuilding them.
 */
namespace GalriNor.App.Models;

public static class ChangeTextWidthFactorFilters
{
    public const string AnyLayer = "Any layer";
    public const string AnyTextStyle = "Any text style";
}
