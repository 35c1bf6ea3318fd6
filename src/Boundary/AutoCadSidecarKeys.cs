namespace GalriNor.App.Services.AutoCad
{
    /// <summary>
    /// Keys of the values the boundary cleanup reads from and writes to the AutoCAD sidecar
    /// sections.
    /// </summary>
    public static class AutoCadSidecarInputKeys
    {
        // Parcel identifiers.
        public const string Pid = "Pid";
        public const string ParcelNoFromSummaryPid = "ParcelNoFromSummaryPid";
        public const string ParcelNoFromSummaryOrPid = "ParcelNoFromSummaryOrPid";
        public const string DraftNo = "DraftNo";
        public const string DraftParcelId = "DraftParcelId";
        public const string PlanParcelId = "PlanParcelId";
        public const string DraftParcelCobId = "DraftParcelCobId";
        public const string PlanParcelCobId = "PlanParcelCobId";
        public const string Pic = "Pic";

        // Run settings.
        public const string NumMess = "NumMess";
        public const string MsgTxSc = "MsgTxSc";
        public const string LastReceived = "LastReceived";

        // Cleanup counters.
        public const string TextStylesUpdated = "TextStylesUpdated";
        public const string BlocksSynchronized = "BlocksSynchronized";
        public const string AttributesSynchronized = "AttributesSynchronized";
        public const string UpdatedTextEntities = "UpdatedTextEntities";
        public const string UpdatedAdjoiningParcelLines = "UpdatedAdjoiningParcelLines";
        public const string CreatedAdjoiningParcelLines = "CreatedAdjoiningParcelLines";
        public const string SheetMatchLinesCreated = "SheetMatchLinesCreated";
        public const string IntersectingSplitBdryDeleted = "IntersectingSplitBdryDeleted";
        public const string WipeoutsCreated = "WipeoutsCreated";
        public const string CornerMonumentsCreated = "CornerMonumentsCreated";
        public const string CornerLabelsUpdated = "CornerLabelsUpdated";
        public const string SplitBoundaryDeletedEntities = "SplitBoundaryDeletedEntities";
        public const string SplitBdryOffsetEntitiesDeleted = "SplitBdryOffsetEntitiesDeleted";
        public const string SectionGuideDeletedEntities = "SectionGuideDeletedEntities";
        public const string SectionGuideTrimmedEntities = "SectionGuideTrimmedEntities";
        public const string ClusterLabelsAdded = "ClusterLabelsAdded";
        public const string ClusterEntitiesDeleted = "ClusterEntitiesDeleted";
        public const string ClusterLayersDeleted = "ClusterLayersDeleted";
    }
}

namespace GalriNor.App.Services.AutoCad.Nod
{
    /// <summary>
    /// Sidecar sections searched for settings, in the order the cleanup reads them, and the
    /// section its counters are written to.
    /// </summary>
    public static class AutoCadSidecarSectionNames
    {
        public const string Nod = "Nod";
        public const string UfOption = "UfOption";
        public const string UlOption = "UlOption";
        public const string OneFoPtPreDialogInput = "OneFoPtPreDialogInput";
        public const string NextPtPreDialogInput = "NextPtPreDialogInput";
        public const string AcadPtRemarksState = "AcadPtRemarksState";
        public const string MultipleFontPrep = "MultipleFontPrep";
        public const string StarPmPrep = "StarPmPrep";
        public const string ReplaceText = "ReplaceText";
        public const string MonumentConfig = "MonumentConfig";
        public const string ConfigReadDia = "ConfigReadDia";
    }

    /// <summary>
    /// Sidecar dictionaries consulted after the sections.
    /// </summary>
    public static class AutoCadSidecarDictionaryNames
    {
        public const string ParcelNumber = "ParcelNumber";
    }
}

namespace GalriNor.App.Services.AutoCad.ExecutionFramework
{
    /// <summary>
    /// Sidecar command keys of the full, lite and OS variants of the NOD command.
    /// </summary>
    public static class AutoCadExecutionCommandNames
    {
        public const string NodFullCommand = "NodFull";
        public const string NodLiteCommand = "NodLite";
        public const string NodOsCommand = "NodOs";
    }
}

namespace GalriNor.App.Services.AutoCad.BoundaryPrep
{
    /// <summary>
    /// How parcel numbers are taken for the cleanup; summary paging is the tower-multiple mode.
    /// </summary>
    public static class AutoCadNodNumberFormatting
    {
        public const string SummaryPaging = "SummaryPaging";
    }
}

namespace GalriNor.App.Services.AutoCad.WorkflowMenus
{
    /// <summary>
    /// Defaults of the AutoCAD workflow menu settings.
    /// </summary>
    public static class AutoCadSidecarHelpers
    {
        public const int DefaultCopies = 1;
    }
}
