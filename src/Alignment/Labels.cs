namespace Alignment;

/// <summary>
/// Fixed texts of the block-traverse run and the toolbar layout keys.
/// </summary>
public static class Labels
{
    public const string BlockTraverseSideshot = nameof(BlockTraverseSideshot);
    public const string BlockTraverseSelectEntities = nameof(BlockTraverseSelectEntities);
    public const string BlockTraverseExists = nameof(BlockTraverseExists);
    public const string BlockTraverseClassifyEntities = nameof(BlockTraverseClassifyEntities);
    public const string BlockTraverseNoEntities = nameof(BlockTraverseNoEntities);
    public const string BlockTraverseNormalizeEntities = nameof(BlockTraverseNormalizeEntities);
    public const string BlockTraverseNormalizeEntitiesDone = nameof(BlockTraverseNormalizeEntitiesDone);
    public const string BlockTraverseCreateDefinition = nameof(BlockTraverseCreateDefinition);
    public const string BlockTraverseFailed = nameof(BlockTraverseFailed);
    public const string BlockTraverseCommit = nameof(BlockTraverseCommit);

    // Block definition description and unit, then the reference's layer, colour and linetype.
    public const string BlockTraverseDescription = nameof(BlockTraverseDescription);
    public const string BlockTraverseDefinitionOption = "Unitless";
    public const string BlockTraverseReferenceLayer = "0";
    public const string BlockTraverseBasePoint = "ByLayer";
    public const string BlockTraverseArbitraryPoint = "ByLayer";
    public const string BlockTraverseBlockReference = nameof(BlockTraverseBlockReference);

    public const string CoordinateFormat = "F4";
    public const string LineLabel = nameof(LineLabel);
    public const string PolylineLabel = nameof(PolylineLabel);
    public const string CircleLabel = nameof(CircleLabel);
    public const string ArcLabel = nameof(ArcLabel);
    public const string TextLabel = nameof(TextLabel);

    /// <summary>
    /// Profile names, group ids, dock zones and orientations stored in toolbar layouts.
    /// </summary>
    public static class Toolbar
    {
        public const string ActiveProfile = "Default";
        public const string ClassicCadProfile = ToolbarLayoutProvider.ClassicCad;
        public const string MinimalProfile = ToolbarLayoutProvider.Minimal;
        public const string SurveyDraftingProfile = ToolbarLayoutProvider.SurveyDrafting;
        public const string TabletFieldProfile = ToolbarLayoutProvider.TabletField;

        public const string DockZoneTop = "Top";
        public const string DockZoneLeft = "Left";
        public const string DockZoneBottom = "Bottom";
        public const string DockZoneRight = "Right";
        public const string DockZoneFloating = "Floating";

        public const string OrientationHorizontal = "Horizontal";
        public const string OrientationVertical = "Vertical";

        public const string GroupProposed = "Proposed";
        public const string GroupSurfaces = "Surfaces";
        public const string GroupPoints = "Points";
        public const string GroupTins = "Tins";
        public const string GroupWasteDump = "WasteDump";
        public const string GroupSections = "Sections";
        public const string GroupGradient = "Gradient";
        public const string GroupPlaneAnalysis = "PlaneAnalysis";
        public const string GroupNavigate = "Navigate";
        public const string GroupRotate = "Rotate";
        public const string GroupPositions = "Positions";
        public const string GroupTinGrid = "TinGrid";
        public const string GroupTinDepth = "TinDepth";
        public const string GroupIsopachs = "Isopachs";
        public const string GroupVolume = "Volume";
        public const string GroupFill = "Fill";
        public const string GroupCut = "Cut";
        public const string GroupProfiles = "Profiles";
        public const string GroupCrossSection = "CrossSection";
        public const string GroupObjects = "Objects";
        public const string GroupCurves = "Curves";
        public const string GroupCivil3D = "Civil3D";
        public const string GroupText = "Text";
        public const string GroupDrafting = "Drafting";
        public const string GroupViewCube = "ViewCube";
    }
}
