namespace Alignment;

/// <summary>
/// Support file extensions and fixed file names that standalone runs copy from the source
/// folder; extensions carry their leading dot.
/// </summary>
public static class FixtureCatalog
{
    public const string DwgExtension = ".dwg";
    public const string DxfExtension = ".dxf";
    public const string DgnExtension = ".dgn";
    public const string JxlExtension = ".jxl";
    public const string JxxExtension = ".jxx";
    public const string WtvalueExtension = ".wtvalue";
    public const string RawExtension = ".raw";
    public const string RowsExtension = ".rows";
    public const string TprExtension = ".tpr";
    public const string SulExtension = ".sul";
    public const string SuxExtension = ".sux";
    public const string IniExtension = ".ini";
    public const string ShapesExtension = ".shapes";
    public const string CountExtension = ".count";
    public const string EciExtension = ".eci";
    public const string LibExtension = ".lib";

    // Matched against the extension as well.
    public const string MetHorFile = ".hor";
    public const string CtsFile = ".cts";
    public const string ResFile = ".res";

    // Matched against the file name.
    public const string CtcFilePrefix = "CTC";
    public const string CtlFile = "CTL.txt";
    public const string CtxFile = "CTX.txt";
    public const string CtxAlternateFile = "CTX2.txt";

    public const string DrawingsRelativeFolder = "Drawings";
}

/// <summary>
/// Folders of the managed workspace that support files are routed into.
/// </summary>
public static class WorkspaceLayout
{
    public const string InputFolder = "Input";
    public const string InputEtpFolder = "Input/Etp";
    public const string InputEtxFolder = "Input/Etx";
    public const string InputMetFolder = "Input/Met";
    public const string InputResFolder = "Input/Res";
    public const string MetTablesFolderName = "Tables";
    public const string QmatrixFolderName = "Qmatrix";
    public const string CtcCtlFolderName = "CtcCtl";
    public const string CtxFolderName = "Ctx";
    public const string TablesFolderName = "Tables";
    public const string CsvFolderName = "Csv";
    public const string SupportFileWildcard = "*";
}

/// <summary>
/// Extensions of the basic CAD data files staged for commands.
/// </summary>
public static class BasicCadDataCommandStaging
{
    public const string EtxExtension = ".etx";
    public const string EtpExtension = ".etp";
}
