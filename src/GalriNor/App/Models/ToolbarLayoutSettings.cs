/*
 * Stores a toolbar layout: a version number, a selected profile name and a list of group
 * placements with dock zone, orientation, order, optional size and floating position. Clone on the
 * settings calls Clone on each group, so the copy holds a new list of new group objects, and edits
 * to either side stay apart.
 */
namespace GalriNor.App.Models;

public sealed class ToolbarLayoutSettings
{
    public int LayoutVersion { get; set; }
    public string SelectedProfile { get; set; } = global::Alignment.Labels.Toolbar.ActiveProfile;
    /// <summary>
    /// Starts as an empty list; Clone calls Select on it, so it must not be null.
    /// </summary>
    public List<ToolbarGroupLayout> Groups { get; set; } = new();

    public ToolbarLayoutSettings Clone()
    {
        return new ToolbarLayoutSettings
        {
            LayoutVersion = LayoutVersion,
            SelectedProfile = SelectedProfile,
            Groups = Groups.Select(group => group.Clone()).ToList()
        };
    }
}

public sealed class ToolbarGroupLayout
{
    public string Id { get; set; } = string.Empty;
    public bool IsVisible { get; set; } = true;
    public string DockZone { get; set; } = global::Alignment.Labels.Toolbar.DockZoneTop;
    public string Orientation { get; set; } = global::Alignment.Labels.Toolbar.OrientationHorizontal;
    public int Order { get; set; }
    public double? Size { get; set; }
    public double FloatingLeft { get; set; }
    public double FloatingTop { get; set; }

    public ToolbarGroupLayout Clone()
    {
        return new ToolbarGroupLayout
        {
            Id = Id,
            IsVisible = IsVisible,
            DockZone = DockZone,
            Orientation = Orientation,
            Order = Order,
            Size = Size,
            FloatingLeft = FloatingLeft,
            FloatingTop = FloatingTop
        };
    }
}
