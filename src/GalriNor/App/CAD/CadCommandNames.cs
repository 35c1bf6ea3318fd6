namespace GalriNor.App.CAD;

/// <summary>
/// Command names stamped into sidecar records as the command that saved them.
/// </summary>
public static class CadCommandNames
{
    /// <summary>
    /// These values are stamped into saved sidecar records. Changing one means records saved
    /// earlier carry a value that no constant matches any more. Each value is a literal equal to
    /// its member's name.
    /// </summary>
    public const string CtLabel = "CtLabel";
    public const string GenerateEtdTable = "GenerateEtdTable";
    public const string GenerateNarrativeTdTable = "GenerateNarrativeTdTable";
    public const string LDescr = "LDescr";
    public const string MSketch = "MSketch";
    public const string NarrativeManager = "NarrativeManager";
    public const string PrProcedure = "PrProcedure";
    public const string ProcessingModeFirstOrder = "ProcessingModeFirstOrder";
    public const string ProcessingModeIndependent = "ProcessingModeIndependent";
    public const string RegularProcedure = "RegularProcedure";
    public const string Returns = "Returns";
    public const string SidecarHeader = "SidecarHeader";
    public const string SidecarRevision = "SidecarRevision";
    public const string StampedSidecar = "StampedSidecar";
    public const string UpdateCornerNo = "UpdateCornerNo";
}
