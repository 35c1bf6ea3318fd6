/*
 * Defines text-find scope and direction enums and an ITextFinder contract over a CadDrawing.
 * FindAll returns a read-only list of TextFindResult values, TryReplace reports success as a bool,
 * and CountMatches returns an int; all three take the same TextFindOptions type.
 */
namespace CadImport;

public enum TextFindScope
{
    All = 0,
    Selection = 1,
    Layer = 2,
}

public enum TextFindDirection
{
    Forward = 0,
    Backward = 1,
}

public interface ITextFinder
{
    System.Collections.Generic.IReadOnlyList<GalriNor.App.Models.TextFindResult> FindAll(
        CadDrawing drawing,
        GalriNor.App.CAD.Services.TextFindOptions options);

    bool TryReplace(
        CadDrawing drawing,
        GalriNor.App.Models.TextFindResult result,
        GalriNor.App.CAD.Services.TextFindOptions options,
        string replacementText);

    int CountMatches(
        CadDrawing drawing,
        GalriNor.App.CAD.Services.TextFindOptions options,
        string replacementText);
}
