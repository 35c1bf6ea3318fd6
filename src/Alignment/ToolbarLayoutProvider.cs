/*
 * Builds the toolbar layout for each named profile and repairs toolbar layouts loaded from
 * settings. NormalizeLayout keeps a saved layout only if it is non-null, fails both fingerprint
 * checks (IsRecognizableOldToolbarLayout and IsReferenceToolbarLayout), and has at least one group
 * with a known menu id; otherwise it starts from the default profile. A kept layout is cloned,
 * receives any groups missing from its profile's defaults, and has its dock zone, orientation and
 * floating position repaired. The result is then filtered to known ids, sorted by Order and
 * stamped with the current version. ResetToolbarLayoutIfNeeded replaces a settings object's layout
 * once, guarded by a flag stored on that settings object.
 */
using GalriNor.App;
using GalriNor.App.Models;

namespace Alignment;

public sealed class ToolbarLayoutProvider
{
    /// <summary>
    /// Version written onto every layout that this class creates or normalizes.
    /// </summary>
    private const int LayoutVersion = 10;
    /// <summary>
    /// Saved layouts whose version is below this get their Positions group reset in
    /// NormalizeLayout. Because normalizing writes LayoutVersion (also 10) back, a layout qualifies
    /// only until it has been normalized once.
    /// </summary>
    private const int ReferenceLayoutVersion = 10;
    public const string ClassicCad = "Classic CAD";
    public const string Minimal = "Minimal";
    public const string SurveyDrafting = "Survey Drafting";
    public const string TabletField = "Tablet Field";
    public const string Custom = "Custom";

    /// <summary>
    /// Whitelist for SelectedProfile in NormalizeLayout, compared case-insensitively. The
    /// TabletField label is accepted here, but LoadLayoutForProfile has no branch of its own for
    /// it, so it receives the default layout.
    /// </summary>
    private readonly IReadOnlyList<string> _profiles =
    [
        Labels.Toolbar.ActiveProfile,
        Labels.Toolbar.ClassicCadProfile,
        Labels.Toolbar.MinimalProfile,
        Labels.Toolbar.SurveyDraftingProfile,
        Labels.Toolbar.TabletFieldProfile
    ];

    public IReadOnlyList<string> Profiles => _profiles;

    public ToolbarLayoutSettings LoadLayoutForProfile(string profile)
    {
        // Compares with ordinal string ==, so case matters here, unlike the case-insensitive check
        // in NormalizeLayout. Any unmatched name, including the active-profile label, yields
        // CreateDefaultProfile. Each call builds a fresh object, so callers can modify the result
        // freely.
        return profile switch
        {
            var value when value == Labels.Toolbar.ClassicCadProfile => CreateClassicCadProfile(),
            var value when value == Labels.Toolbar.MinimalProfile => CreateMinimalProfile(),
            var value when value == Labels.Toolbar.SurveyDraftingProfile => CreateSurveyDraftingProfile(),
            _ => CreateDefaultProfile()
        };
    }

    public ToolbarLayoutSettings NormalizeLayout(ToolbarLayoutSettings? savedLayout)
    {
        // A null layout, one recognised by either fingerprint check, or one with no known group id
        // is discarded in favour of the default profile.
        var useSavedLayout = savedLayout is not null
            && !IsImportedReferenceToolbarLayout(savedLayout)
            && IsNativeGeneratedLayout(savedLayout);
        // When the saved layout is not used, the version counts as current, so the Positions
        // migration below cannot run.
        var savedLayoutVersion = useSavedLayout ? savedLayout!.LayoutVersion : LayoutVersion;
        // All later edits go to the clone or the fresh default rather than to the object the
        // caller passed in.
        var layout = useSavedLayout
            ? savedLayout!.Clone()
            : CreateDefaultProfile();

        // For example, an empty or unknown profile name, such as one no longer in Profiles, falls
        // back to the active profile before its defaults are loaded.
        if (string.IsNullOrWhiteSpace(layout.SelectedProfile) || !Profiles.Contains(layout.SelectedProfile, StringComparer.OrdinalIgnoreCase))
        {
            layout.SelectedProfile = Labels.Toolbar.ActiveProfile;
        }

        // The profile defaults act as a template: they supply missing groups and fallback values
        // for invalid dock zones and orientations. A layout built by CreateDefaultProfile already
        // matches it group for group, so the loop only revalidates it.
        var profileDefaults = LoadLayoutForProfile(layout.SelectedProfile);
        foreach (var defaultGroup in profileDefaults.Groups)
        {
            // Only the first group with a matching id (ignoring case) is repaired. Duplicates, and
            // groups absent from the profile defaults, pass through this loop unchanged.
            var existing = layout.Groups.FirstOrDefault(group => group.Id.Equals(defaultGroup.Id, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                var addedGroup = defaultGroup.Clone();
                // A group missing from a saved layout is added hidden, so the set of toolbars the
                // user sees stays as saved. The added group keeps its default dock zone and order.
                if (useSavedLayout)
                {
                    addedGroup.IsVisible = false;
                }

                layout.Groups.Add(addedGroup);
                continue;
            }

            // An invalid or null dock zone or orientation is replaced by that group's value in the
            // profile defaults. The check is an exact, case-sensitive match against the label
            // constants.
            existing.DockZone = GetValidDockZone(existing.DockZone, defaultGroup.DockZone);
            existing.Orientation = GetValidOrientation(existing.Orientation, defaultGroup.Orientation);
            // Negative floating coordinates are clamped to zero. For example, (-40, 15) becomes
            // (0, 15); the right and bottom edges are not checked.
            existing.FloatingLeft = Math.Max(0, existing.FloatingLeft);
            existing.FloatingTop = Math.Max(0, existing.FloatingTop);
        }

        // Migration for layouts saved below ReferenceLayoutVersion: Positions takes its
        // visibility, dock zone, orientation and order from the profile defaults, overriding the
        // user's values for that group only.
        if (useSavedLayout && savedLayoutVersion < ReferenceLayoutVersion)
        {
            var savedPositions = layout.Groups.FirstOrDefault(group => group.Id.Equals(Labels.Toolbar.GroupPositions, StringComparison.OrdinalIgnoreCase));
            var defaultPositions = profileDefaults.Groups.FirstOrDefault(group => group.Id.Equals(Labels.Toolbar.GroupPositions, StringComparison.OrdinalIgnoreCase));
            // Both lookups can fail only if the profile defaults contain no Positions group. In
            // that case the migration is skipped.
            if (savedPositions is not null && defaultPositions is not null)
            {
                savedPositions.IsVisible = defaultPositions.IsVisible;
                savedPositions.DockZone = defaultPositions.DockZone;
                savedPositions.Orientation = defaultPositions.Orientation;
                savedPositions.Order = defaultPositions.Order;
            }
        }

        // Drops groups whose id is not in MenuNames.MenuLabels and sorts by Order. OrderBy is
        // stable, so groups with equal Order keep their list sequence. For example, in the default
        // profile Proposed (Top, 0) stays ahead of Navigate (Left, 0).
        layout.Groups = layout.Groups
            .Where(group => MenuNames.MenuLabels.Contains(group.Id, StringComparer.OrdinalIgnoreCase))
            .OrderBy(group => group.Order)
            .ToList();
        // Stamping the current version means a later call skips the Positions migration.
        layout.LayoutVersion = LayoutVersion;
        return layout;
    }

    /// <summary>
    /// Non-nullable entry point for layouts read from settings. It behaves exactly like
    /// NormalizeLayout.
    /// </summary>
    public ToolbarLayoutSettings NormalizeSavedLayout(ToolbarLayoutSettings savedLayout)
        => NormalizeLayout(savedLayout);

    /// <summary>
    /// Returns true only when it replaced the layout. After the flag is set, every later call on
    /// the same settings returns false, so the reset happens once. Null settings are ignored.
    /// </summary>
    public bool ResetToolbarLayoutIfNeeded(AppSettings? settings)
    {
        if (settings is null || settings.ToolbarLayoutReferenceResetApplied)
        {
            return false;
        }

        // The new layout is whatever LoadLayoutForProfile maps the active-profile label to; any
        // previous layout is discarded, not merged.
        settings.ToolbarLayout = LoadLayoutForProfile(Labels.Toolbar.ActiveProfile);
        settings.ToolbarLayoutReferenceResetApplied = true;
        return true;
    }

    /// <summary>
    /// Fallback layout, used for unknown profiles and for discarded saved layouts. Eight visible
    /// groups run along the top (orders 0–7), and Navigate, Rotate and Positions stand vertically
    /// on the left. The rest are hidden on top from order 8 upward. Order values need only compare
    /// correctly for the final sort, so the gap at 9 has no effect. TinDepth is hidden here, so
    /// this layout fails both fingerprint checks.
    /// </summary>
    private static ToolbarLayoutSettings CreateDefaultProfile()
    {
        var layout = new ToolbarLayoutSettings
        {
            LayoutVersion = LayoutVersion,
            SelectedProfile = Labels.Toolbar.ActiveProfile
        };

        layout.Groups =
        [
            Group(Labels.Toolbar.GroupProposed, true, Labels.Toolbar.DockZoneTop, 0),
            Group(Labels.Toolbar.GroupSurfaces, true, Labels.Toolbar.DockZoneTop, 1),
            Group(Labels.Toolbar.GroupPoints, true, Labels.Toolbar.DockZoneTop, 2),
            Group(Labels.Toolbar.GroupTins, true, Labels.Toolbar.DockZoneTop, 3),
            Group(Labels.Toolbar.GroupWasteDump, true, Labels.Toolbar.DockZoneTop, 4),
            Group(Labels.Toolbar.GroupSections, true, Labels.Toolbar.DockZoneTop, 5),
            Group(Labels.Toolbar.GroupGradient, true, Labels.Toolbar.DockZoneTop, 6),
            Group(Labels.Toolbar.GroupPlaneAnalysis, true, Labels.Toolbar.DockZoneTop, 7),
            Group(Labels.Toolbar.GroupNavigate, true, Labels.Toolbar.DockZoneLeft, 0, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupRotate, true, Labels.Toolbar.DockZoneLeft, 1, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupPositions, true, Labels.Toolbar.DockZoneLeft, 2, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupTinGrid, false, Labels.Toolbar.DockZoneTop, 8),
            Group(Labels.Toolbar.GroupTinDepth, false, Labels.Toolbar.DockZoneTop, 10),
            Group(Labels.Toolbar.GroupIsopachs, false, Labels.Toolbar.DockZoneTop, 11),
            Group(Labels.Toolbar.GroupVolume, false, Labels.Toolbar.DockZoneTop, 12),
            Group(Labels.Toolbar.GroupFill, false, Labels.Toolbar.DockZoneTop, 13),
            Group(Labels.Toolbar.GroupCut, false, Labels.Toolbar.DockZoneTop, 14),
            Group(Labels.Toolbar.GroupProfiles, false, Labels.Toolbar.DockZoneTop, 15),
            Group(Labels.Toolbar.GroupCrossSection, false, Labels.Toolbar.DockZoneTop, 16),
            Group(Labels.Toolbar.GroupObjects, false, Labels.Toolbar.DockZoneTop, 17),
            Group(Labels.Toolbar.GroupCurves, false, Labels.Toolbar.DockZoneTop, 18),
            Group(Labels.Toolbar.GroupCivil3D, false, Labels.Toolbar.DockZoneTop, 19),
            Group(Labels.Toolbar.GroupText, false, Labels.Toolbar.DockZoneTop, 20),
            Group(Labels.Toolbar.GroupDrafting, false, Labels.Toolbar.DockZoneTop, 21),
            Group(Labels.Toolbar.GroupViewCube, false, Labels.Toolbar.DockZoneTop, 22)
        ];

        return layout;
    }

    /// <summary>
    /// Everything is docked on top and horizontal, with orders 0–24. Only Proposed, Volume,
    /// WasteDump and CrossSection are visible. Navigate is hidden, so the old-layout check rejects
    /// this profile, and Surfaces is hidden, so the reference check rejects it too.
    /// </summary>
    private static ToolbarLayoutSettings CreateClassicCadProfile()
    {
        var layout = new ToolbarLayoutSettings
        {
            LayoutVersion = LayoutVersion,
            SelectedProfile = Labels.Toolbar.ClassicCadProfile
        };

        layout.Groups =
        [
            Group(Labels.Toolbar.GroupProposed, true, Labels.Toolbar.DockZoneTop, 0),
            Group(Labels.Toolbar.GroupTinGrid, false, Labels.Toolbar.DockZoneTop, 1),
            Group(Labels.Toolbar.GroupPositions, false, Labels.Toolbar.DockZoneTop, 2),
            Group(Labels.Toolbar.GroupNavigate, false, Labels.Toolbar.DockZoneTop, 3),
            Group(Labels.Toolbar.GroupRotate, false, Labels.Toolbar.DockZoneTop, 4),
            Group(Labels.Toolbar.GroupIsopachs, false, Labels.Toolbar.DockZoneTop, 5),
            Group(Labels.Toolbar.GroupTinDepth, false, Labels.Toolbar.DockZoneTop, 6),
            Group(Labels.Toolbar.GroupSections, false, Labels.Toolbar.DockZoneTop, 7),
            Group(Labels.Toolbar.GroupGradient, false, Labels.Toolbar.DockZoneTop, 8),
            Group(Labels.Toolbar.GroupPlaneAnalysis, false, Labels.Toolbar.DockZoneTop, 9),
            Group(Labels.Toolbar.GroupTins, false, Labels.Toolbar.DockZoneTop, 10),
            Group(Labels.Toolbar.GroupVolume, true, Labels.Toolbar.DockZoneTop, 11),
            Group(Labels.Toolbar.GroupFill, false, Labels.Toolbar.DockZoneTop, 12),
            Group(Labels.Toolbar.GroupCut, false, Labels.Toolbar.DockZoneTop, 13),
            Group(Labels.Toolbar.GroupWasteDump, true, Labels.Toolbar.DockZoneTop, 14),
            Group(Labels.Toolbar.GroupProfiles, false, Labels.Toolbar.DockZoneTop, 15),
            Group(Labels.Toolbar.GroupCrossSection, true, Labels.Toolbar.DockZoneTop, 16),
            Group(Labels.Toolbar.GroupObjects, false, Labels.Toolbar.DockZoneTop, 17),
            Group(Labels.Toolbar.GroupCurves, false, Labels.Toolbar.DockZoneTop, 18),
            Group(Labels.Toolbar.GroupCivil3D, false, Labels.Toolbar.DockZoneTop, 19),
            Group(Labels.Toolbar.GroupSurfaces, false, Labels.Toolbar.DockZoneTop, 20),
            Group(Labels.Toolbar.GroupText, false, Labels.Toolbar.DockZoneTop, 21),
            Group(Labels.Toolbar.GroupPoints, false, Labels.Toolbar.DockZoneTop, 22),
            Group(Labels.Toolbar.GroupDrafting, false, Labels.Toolbar.DockZoneTop, 23),
            Group(Labels.Toolbar.GroupViewCube, false, Labels.Toolbar.DockZoneTop, 24)
        ];

        return layout;
    }

    /// <summary>
    /// Navigate is vertical on the left. Rotate and Objects are vertical on the right (orders 0 and
    /// 1 within that zone). The remaining groups run across the top. Because Rotate sits on the
    /// right, this layout fails the old-layout check, which requires Rotate on the left.
    /// </summary>
    private static ToolbarLayoutSettings CreateMinimalProfile()
    {
        var layout = new ToolbarLayoutSettings
        {
            LayoutVersion = LayoutVersion,
            SelectedProfile = Labels.Toolbar.MinimalProfile
        };

        layout.Groups =
        [
            Group(Labels.Toolbar.GroupProposed, true, Labels.Toolbar.DockZoneTop, 0),
            Group(Labels.Toolbar.GroupTinGrid, false, Labels.Toolbar.DockZoneTop, 1),
            Group(Labels.Toolbar.GroupNavigate, true, Labels.Toolbar.DockZoneLeft, 0, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupRotate, true, Labels.Toolbar.DockZoneRight, 0, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupPositions, false, Labels.Toolbar.DockZoneTop, 2),
            Group(Labels.Toolbar.GroupIsopachs, true, Labels.Toolbar.DockZoneTop, 3),
            Group(Labels.Toolbar.GroupTinDepth, true, Labels.Toolbar.DockZoneTop, 4),
            Group(Labels.Toolbar.GroupSections, false, Labels.Toolbar.DockZoneTop, 5),
            Group(Labels.Toolbar.GroupGradient, false, Labels.Toolbar.DockZoneTop, 6),
            Group(Labels.Toolbar.GroupPlaneAnalysis, false, Labels.Toolbar.DockZoneTop, 7),
            Group(Labels.Toolbar.GroupTins, false, Labels.Toolbar.DockZoneTop, 8),
            Group(Labels.Toolbar.GroupVolume, true, Labels.Toolbar.DockZoneTop, 9),
            Group(Labels.Toolbar.GroupFill, false, Labels.Toolbar.DockZoneTop, 10),
            Group(Labels.Toolbar.GroupCut, false, Labels.Toolbar.DockZoneTop, 11),
            Group(Labels.Toolbar.GroupWasteDump, true, Labels.Toolbar.DockZoneTop, 12),
            Group(Labels.Toolbar.GroupProfiles, true, Labels.Toolbar.DockZoneTop, 13),
            Group(Labels.Toolbar.GroupCrossSection, true, Labels.Toolbar.DockZoneTop, 14),
            Group(Labels.Toolbar.GroupObjects, true, Labels.Toolbar.DockZoneRight, 1, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupCurves, false, Labels.Toolbar.DockZoneTop, 15),
            Group(Labels.Toolbar.GroupCivil3D, false, Labels.Toolbar.DockZoneTop, 16),
            Group(Labels.Toolbar.GroupSurfaces, false, Labels.Toolbar.DockZoneTop, 17),
            Group(Labels.Toolbar.GroupText, false, Labels.Toolbar.DockZoneTop, 18),
            Group(Labels.Toolbar.GroupPoints, false, Labels.Toolbar.DockZoneTop, 19),
            Group(Labels.Toolbar.GroupDrafting, false, Labels.Toolbar.DockZoneTop, 20),
            Group(Labels.Toolbar.GroupViewCube, false, Labels.Toolbar.DockZoneTop, 21)
        ];

        return layout;
    }

    /// <summary>
    /// Navigate is visible on the left and Rotate is hidden on the right. Survey-related groups
    /// such as Positions, Objects, Volume, Fill, Isopachs and Points are visible on top. Hidden
    /// Rotate and hidden Surfaces keep this profile from matching either fingerprint check.
    /// </summary>
    private static ToolbarLayoutSettings CreateSurveyDraftingProfile()
    {
        var layout = new ToolbarLayoutSettings
        {
            LayoutVersion = LayoutVersion,
            SelectedProfile = Labels.Toolbar.SurveyDraftingProfile
        };

        layout.Groups =
        [
            Group(Labels.Toolbar.GroupProposed, true, Labels.Toolbar.DockZoneTop, 0),
            Group(Labels.Toolbar.GroupTinGrid, false, Labels.Toolbar.DockZoneTop, 1),
            Group(Labels.Toolbar.GroupNavigate, true, Labels.Toolbar.DockZoneLeft, 0, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupRotate, false, Labels.Toolbar.DockZoneRight, 0, Labels.Toolbar.OrientationVertical),
            Group(Labels.Toolbar.GroupPositions, true, Labels.Toolbar.DockZoneTop, 2),
            Group(Labels.Toolbar.GroupObjects, true, Labels.Toolbar.DockZoneTop, 3),
            Group(Labels.Toolbar.GroupWasteDump, true, Labels.Toolbar.DockZoneTop, 4),
            Group(Labels.Toolbar.GroupVolume, true, Labels.Toolbar.DockZoneTop, 5),
            Group(Labels.Toolbar.GroupFill, true, Labels.Toolbar.DockZoneTop, 6),
            Group(Labels.Toolbar.GroupIsopachs, true, Labels.Toolbar.DockZoneTop, 7),
            Group(Labels.Toolbar.GroupTinDepth, false, Labels.Toolbar.DockZoneTop, 8),
            Group(Labels.Toolbar.GroupSections, false, Labels.Toolbar.DockZoneTop, 9),
            Group(Labels.Toolbar.GroupGradient, false, Labels.Toolbar.DockZoneTop, 10),
            Group(Labels.Toolbar.GroupPlaneAnalysis, false, Labels.Toolbar.DockZoneTop, 11),
            Group(Labels.Toolbar.GroupTins, false, Labels.Toolbar.DockZoneTop, 12),
            Group(Labels.Toolbar.GroupCurves, false, Labels.Toolbar.DockZoneTop, 13),
            Group(Labels.Toolbar.GroupCivil3D, false, Labels.Toolbar.DockZoneTop, 14),
            Group(Labels.Toolbar.GroupPoints, true, Labels.Toolbar.DockZoneTop, 15),
            Group(Labels.Toolbar.GroupSurfaces, false, Labels.Toolbar.DockZoneTop, 16),
            Group(Labels.Toolbar.GroupText, false, Labels.Toolbar.DockZoneTop, 17),
            Group(Labels.Toolbar.GroupCut, false, Labels.Toolbar.DockZoneTop, 18),
            Group(Labels.Toolbar.GroupDrafting, false, Labels.Toolbar.DockZoneTop, 19),
            Group(Labels.Toolbar.GroupProfiles, false, Labels.Toolbar.DockZoneTop, 20),
            Group(Labels.Toolbar.GroupCrossSection, true, Labels.Toolbar.DockZoneTop, 21),
            Group(Labels.Toolbar.GroupViewCube, false, Labels.Toolbar.DockZoneTop, 22)
        ];

        return layout;
    }

    /// <summary>
    /// Factory for one group entry; orientation defaults to horizontal unless a vertical one is
    /// passed. Floating coordinates are left at the type's defaults.
    /// </summary>
    private static ToolbarGroupLayout Group(
        string id,
        bool isVisible,
        string dockZone,
        int order,
        string orientation = Labels.Toolbar.OrientationHorizontal)
        => new()
        {
            Id = id,
            IsVisible = isVisible,
            DockZone = dockZone,
            Orientation = orientation,
            Order = order
        };

    /// <summary>
    /// True when the layout has groups and at least one has an id in MenuNames.MenuLabels (ignoring
    /// case). A layout made up only of foreign ids is treated as unusable and replaced.
    /// </summary>
    private static bool IsNativeGeneratedLayout(ToolbarLayoutSettings? layout)
        => layout?.Groups is { Count: > 0 } groups
            && groups.Any(group => MenuNames.MenuLabels.Contains(group.Id, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts only the five dock zone constants, by exact case-sensitive match. Null or any other
    /// value, including a differently cased constant, returns the fallback.
    /// </summary>
    private static string GetValidDockZone(string dockZone, string fallback)
        => dockZone is Labels.Toolbar.DockZoneTop
            or Labels.Toolbar.DockZoneLeft
            or Labels.Toolbar.DockZoneBottom
            or Labels.Toolbar.DockZoneRight
            or Labels.Toolbar.DockZoneFloating
            ? dockZone
            : fallback;

    /// <summary>
    /// Same rule as GetValidDockZone, applied to the two orientation constants.
    /// </summary>
    private static string GetValidOrientation(string orientation, string fallback)
        => orientation is Labels.Toolbar.OrientationHorizontal or Labels.Toolbar.OrientationVertical
            ? orientation
            : fallback;

    /// <summary>
    /// True if the layout matches either fingerprint. NormalizeLayout then discards it in favour of
    /// the default profile.
    /// </summary>
    private static bool IsImportedReferenceToolbarLayout(ToolbarLayoutSettings? layout)
        => IsRecognizableOldToolbarLayout(layout) || IsReferenceToolbarLayout(layout);

    /// <summary>
    /// Fingerprint check: six groups must be visible with the given dock zone and orientation
    /// (Points may be in any zone), and at least six of the nine optional groups must be visible.
    /// </summary>
    private static bool IsRecognizableOldToolbarLayout(ToolbarLayoutSettings? layout)
    {
        var groups = layout?.Groups;
        // A null or empty layout can never match.
        if (layout is null || groups is not { Count: > 0 })
        {
            return false;
        }

        if (!HasGroup(layout, Labels.Toolbar.GroupNavigate, Labels.Toolbar.DockZoneLeft, Labels.Toolbar.OrientationVertical)
            || !HasGroup(layout, Labels.Toolbar.GroupRotate, Labels.Toolbar.DockZoneLeft, Labels.Toolbar.OrientationVertical)
            || !HasGroup(layout, Labels.Toolbar.GroupWasteDump, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupTinDepth, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupSurfaces, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupPoints, null, Labels.Toolbar.OrientationHorizontal))
        {
            return false;
        }

        var optionalGroups = new[]
        {
            Labels.Toolbar.GroupObjects,
            Labels.Toolbar.GroupVolume,
            Labels.Toolbar.GroupFill,
            Labels.Toolbar.GroupIsopachs,
            Labels.Toolbar.GroupCurves,
            Labels.Toolbar.GroupCivil3D,
            Labels.Toolbar.GroupText,
            Labels.Toolbar.GroupCut,
            Labels.Toolbar.GroupViewCube
        };

        // Each optional id counts at most once, if any group with that id is visible. For example,
        // visible Objects, Volume, Fill, Isopachs, Curves and Civil3D give 6 and the layout
        // matches; with Curves hidden the count is 5 and it does not.
        return optionalGroups.Count(id => groups.Any(group => group.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && group.IsVisible)) >= 6;
    }

    /// <summary>
    /// Second fingerprint: a narrow top-and-left arrangement with a fixed visible core, none of
    /// three specific groups, and everything else hidden.
    /// </summary>
    private static bool IsReferenceToolbarLayout(ToolbarLayoutSettings? layout)
    {
        var groups = layout?.Groups;
        if (layout is null || groups is not { Count: > 0 })
        {
            return false;
        }

        // All seven core groups must be visible in the stated zone and orientation. Failing any
        // one rules the layout out.
        if (!HasGroup(layout, Labels.Toolbar.GroupProposed, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupSurfaces, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupPoints, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupWasteDump, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupTinDepth, Labels.Toolbar.DockZoneTop, Labels.Toolbar.OrientationHorizontal)
            || !HasGroup(layout, Labels.Toolbar.GroupNavigate, Labels.Toolbar.DockZoneLeft, Labels.Toolbar.OrientationVertical)
            || !HasGroup(layout, Labels.Toolbar.GroupRotate, Labels.Toolbar.DockZoneLeft, Labels.Toolbar.OrientationVertical))
        {
            return false;
        }

        // Passing null for zone and orientation makes HasGroup test visibility alone. So any
        // visible Sections, Gradient or PlaneAnalysis rules the layout out, wherever it is docked.
        if (HasGroup(layout, Labels.Toolbar.GroupSections, null, null)
            || HasGroup(layout, Labels.Toolbar.GroupGradient, null, null)
            || HasGroup(layout, Labels.Toolbar.GroupPlaneAnalysis, null, null))
        {
            return false;
        }

        var hiddenGroups = new[]
        {
            Labels.Toolbar.GroupTinGrid,
            Labels.Toolbar.GroupPositions,
            Labels.Toolbar.GroupIsopachs,
            Labels.Toolbar.GroupVolume,
            Labels.Toolbar.GroupFill,
            Labels.Toolbar.GroupCut,
            Labels.Toolbar.GroupObjects,
            Labels.Toolbar.GroupCurves,
            Labels.Toolbar.GroupCivil3D,
            Labels.Toolbar.GroupText,
            Labels.Toolbar.GroupDrafting,
            Labels.Toolbar.GroupProfiles,
            Labels.Toolbar.GroupCrossSection,
            Labels.Toolbar.GroupViewCube
        };

        // Each listed group must be absent or hidden. A single visible one, such as ViewCube,
        // makes the result false.
        return hiddenGroups.All(id => !groups.Any(group => group.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && group.IsVisible));
    }

    /// <summary>
    /// Null dockZone or orientation means "any". Only the first group with a matching id counts,
    /// and the comparisons ignore case, unlike GetValidDockZone.
    /// </summary>
    private static bool HasGroup(
        ToolbarLayoutSettings layout,
        string id,
        string? dockZone,
        string? orientation)
    {
        var group = layout.Groups.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        // Covers both a missing group (null) and a hidden one; either makes the group count as
        // absent.
        if (group?.IsVisible != true)
        {
            return false;
        }

        if (dockZone is not null && !group.DockZone.Equals(dockZone, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return orientation is null || group.Orientation.Equals(orientation, StringComparison.OrdinalIgnoreCase);
    }
}
