/*
 * Defines fixed string keys for the top-level tool-menu categories and an array of display labels
 * taken from the localization table. The key constants and the label array both have 25 entries.
 */
namespace Alignment;

/// <summary>
/// Canonical top-level tool-menu category keys.
/// </summary>
public static class MenuNames
{
    /// <summary>
    /// These are const, so their values are compiled into every referencing assembly. Changing a
    /// value takes effect in another assembly only after that assembly is rebuilt.
    /// </summary>
    public const string FileMenu = "File";
    public const string EditMenu = "Edit";
    public const string ViewMenu = "View";
    public const string DrawMenu = "Draw";
    public const string ModifyMenu = "Modify";
    public const string ParcelMenu = "Parcel";
    public const string LabelMenu = "Label";
    public const string LabelToolsMenu = "LabelTools";
    public const string TextToolsMenu = "TextTools";
    public const string LayerQuickToolsMenu = "LayerQuickTools";
    public const string SeltaNoQuickToolsMenu = "SeltaNoQuickTools";
    public const string SeltaNoMenu = "SeltaNo";
    public const string TinMenu = "TIN";
    public const string UtilitiesMenu = "Utilities";
    public const string ToolsMenu = "Tools";
    public const string PlanMenu = "Plan";
    public const string ReportMenu = "Report";
    public const string SimpleMenu = "Simple";
    public const string ComplexMenu = "Complex";
    public const string FieldworkMenu = "Fieldwork";
    public const string GnssMenu = "GNSS";
    public const string LayersMenu = "Layers";
    public const string PropertiesMenu = "Properties";
    public const string SnapDraftingMenu = "SnapDrafting";
    public const string HelpMenu = "Help";

    /// <summary>
    /// The labels are fetched once, when the class is first initialized, not on each access.
    /// readonly fixes only the array reference, so its elements can still be replaced.
    /// </summary>
    public static readonly string[] MenuLabels =
    {
        Localization.StringTable.aBY(), Localization.StringTable.atP(), Localization.StringTable.atq(),
        Localization.StringTable.atS(), Localization.StringTable.att(), Localization.StringTable.HH(),
        Localization.StringTable.atx(), Localization.StringTable.atz(), Localization.StringTable.aUb(),
        Localization.StringTable.aUd(), Localization.StringTable.aUf(), Localization.StringTable.ZU(),
        Localization.StringTable.aUH(), Localization.StringTable.aUi(), Localization.StringTable.aUK(),
        Localization.StringTable.aUl(), Localization.StringTable.Hl(), Localization.StringTable.Wg(),
        Localization.StringTable.WI(), Localization.StringTable.aUQ(), Localization.StringTable.Zv(),
        Localization.StringTable.Oo(), Localization.StringTable.aUt(), Localization.StringTable.aUw(),
        Localization.StringTable.Is(),
    };
}
