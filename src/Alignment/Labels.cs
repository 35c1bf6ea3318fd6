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
    /// Profile names, group ids, dock zones and orientations stored in toolbar layouts. The group ids
    /// are the menu labels, in the order the default profile lists the groups.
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

        public static readonly string GroupProposed = MenuNames.MenuLabels[0];
        public static readonly string GroupSurfaces = MenuNames.MenuLabels[1];
        public static readonly string GroupPoints = MenuNames.MenuLabels[2];
        public static readonly string GroupTins = MenuNames.MenuLabels[3];
        public static readonly string GroupWasteDump = MenuNames.MenuLabels[4];
        public static readonly string GroupSections = MenuNames.MenuLabels[5];
        public static readonly string GroupGradient = MenuNames.MenuLabels[6];
        public static readonly string GroupPlaneAnalysis = MenuNames.MenuLabels[7];
        public static readonly string GroupNavigate = MenuNames.MenuLabels[8];
        public static readonly string GroupRotate = MenuNames.MenuLabels[9];
        public static readonly string GroupPositions = MenuNames.MenuLabels[10];
        public static readonly string GroupTinGrid = MenuNames.MenuLabels[11];
        public static readonly string GroupTinDepth = MenuNames.MenuLabels[12];
        public static readonly string GroupIsopachs = MenuNames.MenuLabels[13];
        public static readonly string GroupVolume = MenuNames.MenuLabels[14];
        public static readonly string GroupFill = MenuNames.MenuLabels[15];
        public static readonly string GroupCut = MenuNames.MenuLabels[16];
        public static readonly string GroupProfiles = MenuNames.MenuLabels[17];
        public static readonly string GroupCrossSection = MenuNames.MenuLabels[18];
        public static readonly string GroupObjects = MenuNames.MenuLabels[19];
        public static readonly string GroupCurves = MenuNames.MenuLabels[20];
        public static readonly string GroupCivil3D = MenuNames.MenuLabels[21];
        public static readonly string GroupText = MenuNames.MenuLabels[22];
        public static readonly string GroupDrafting = MenuNames.MenuLabels[23];
        public static readonly string GroupViewCube = MenuNames.MenuLabels[24];
    }
}
