namespace GalriNor.App.CAD.Models;

/// <summary>
/// Section names of the sidecar records that the main window writes.
/// </summary>
public static class NodDocSidecarRegistry
{
    /// <summary>
    /// Section names are stored exactly as written here. A changed string leaves sections saved
    /// under the old name unread.
    /// </summary>
    public const string DocumentProperties = "DocumentProperties";
    public const string LotDescriptionSettings = "LotDescriptionSettings";
    public const string ReadTabularTechDescWriteSpec = "ReadTabularTechDescWriteSpec";
    public const string SidecarRevision = "SidecarRevision";
    public const string TdDescribableRecord = "TdDescribableRecord";
    public const string WriteCenterParcelReference = "WriteCenterParcelReference";
    public const string WriteConformanceNarrative = "WriteConformanceNarrative";
    public const string WriteCreateTdTableComplex = "WriteCreateTdTableComplex";
    public const string WriteGenerateEtd = "WriteGenerateEtd";
    public const string WriteLotDescriptionSheet = "WriteLotDescriptionSheet";
    public const string WriteMultiSketchPlan = "WriteMultiSketchPlan";
    public const string WriteNarrativeTechnicalDescription = "WriteNarrativeTechnicalDescription";
    public const string WriteSurveyReturns = "WriteSurveyReturns";
}
