namespace CadImport;

/// <summary>
/// The text styles every drawing starts with, and their fonts.
/// </summary>
public static class ScTextStyleCatalog
{
    /// <summary>
    /// Base name of a style added without a name.
    /// </summary>
    public const string Default = "TextStyle";

    public const string DefaultName = "Rendabex";
    public const string Arial = "Arial";
    public const string Simplex = "Simplex";
    public const string CountourSimplex = "CountourSimplex";
    public const string Geotech = "Geotech";
    public const string GeotechCountour = "GeotechCountour";
    public const string Romanc = "Romanc";
    public const string Standard = "Standard";
    public const string Standard7 = "Standard7";

    public const string RendabexStandardShxFont = "rendabex_standard.shx";
    public const string ArialFont = "Arial";
    public const string SimplexFont = "simplex.shx";
    public const string CountourSimplexFont = "simplex.shx";
    public const string GeotechFont = "geotech.shx";
    public const string GeotechCountourFont = "geotech.shx";
    public const string RomancFont = "romanc.shx";
    public const string Standard7Font = "txt.shx";
}
