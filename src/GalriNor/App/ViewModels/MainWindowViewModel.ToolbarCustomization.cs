/*
 * Handles toolbar customization for the main window: it builds toolbar command items, shows and
 * hides toolbar groups, and lets the pointer drag groups between edge dock zones and a floating
 * layer. A drag is a sequence of calls: BeginToolbarDrag, then any number of UpdateToolbarDrag
 * calls, then either EndToolbarDrag or CancelToolbarDrag. The dragState field carries the group
 * and its pre-drag placement across those calls. Once a group leaves its panel it floats, clamped
 * to the canvas, while an edge hit test records a pending dock zone and shows a preview strip.
 * Committed changes switch to the custom profile, persist the layout through settingsStore and
 * raise property change notifications for the toolbar item properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Layout;
using Localization;

using GalriNor.App.Models;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Holds the drag in progress and is null otherwise; BeginToolbarDrag sets it and
    /// EndToolbarDrag or CancelToolbarDrag clear it, so only one group is tracked at a time.
    /// </summary>
    private ToolbarDragState? dragState;

    /// <summary>
    /// Builds a plain command item. Without a usable tooltip override, the tooltip is composed from
    /// the icon, an optional arrow-plus-mobile-text suffix, a separator, the label and a help
    /// suffix.
    /// </summary>
    private static ToolbarCommandItemViewModel CreateCommandItem(
        string label,
        string icon,
        string shortcut,
        string swatchKey,
        string mobileText,
        string? toolTipOverride = null,
        double iconScale = 1d)
    {
        // The mobile text enters the tooltip only when it adds something: blank text, or text
        // equal to the label ignoring case, yields no suffix; label "Copy" with mobile text "copy"
        // gives an empty suffix.
        var mobileSuffix = string.IsNullOrWhiteSpace(mobileText) || mobileText.Equals(label, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : StringTable.UnicodeRightArrow() + mobileText;
        // A whitespace-only override counts as absent and falls back to the composed tooltip.
        var toolTip = string.IsNullOrWhiteSpace(toolTipOverride)
            ? $"{icon}{mobileSuffix}{StringTable.ToolTipTextSeparator()}{label}{StringTable.HelpShortcutSuffix()}"
            : toolTipOverride;

        // All three flags are false here, whereas the separator, spacer and settings factories
        // below each set exactly one: the seventh, ninth and tenth argument respectively.
        return new ToolbarCommandItemViewModel(label, icon, toolTip, shortcut, swatchKey, mobileText, false, iconScale, false, false);
    }

    private static ToolbarCommandItemViewModel CreateSeparatorItem() =>
        new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true, 1d, false, false);

    /// <summary>
    /// The spacer's label, icon and mobile text all come from the same StringTable entry, and it
    /// passes an icon scale of 3 where the other factories pass 1.
    /// </summary>
    private static ToolbarCommandItemViewModel CreateSpacerItem() =>
        new(StringTable.GetString16884(), StringTable.GetString16884(), StringTable.SpacerItemToolTip(), string.Empty, string.Empty, StringTable.GetString16884(), false, 3d, true, false);

    private static ToolbarCommandItemViewModel CreateSettingsItem() =>
        new(StringTable.GetString16719(), StringTable.SettingsItemIcon(), StringTable.SettingsItemToolTip(), StringTable.SettingsItemShortcut(), StringTable.SettingsItemSwatchKey(), StringTable.GetString16720(), false, 1d, false, true);

    /// <summary>
    /// Syncs the default toolbar command's toggle with a layer looked up by name in Engine.Layers:
    /// it is enabled only if the layer exists and active only if it exists and IsOn. Does nothing
    /// while defaultToolbarCommand is unset.
    /// </summary>
    private void UpdateLayerToggle()
    {
        if (defaultToolbarCommand is null)
        {
            return;
        }

        var handlesLayer = Engine.Layers.Find(StringTable.LayerBlockHandles());
        defaultToolbarCommand.IsToggleEnabled = handlesLayer is not null;
        defaultToolbarCommand.IsToggleActive = handlesLayer?.IsOn ?? false;
    }

    /// <summary>
    /// Same tooltip rule as CreateCommandItem, but it passes a command id to a different
    /// constructor overload, leaves shortcut and swatch key empty and takes no tooltip override.
    /// </summary>
    private static ToolbarCommandItemViewModel CreateNumberedCommandItem(
        int commandId,
        string label,
        string icon,
        string mobileText)
    {
        var mobileSuffix = string.IsNullOrWhiteSpace(mobileText) || mobileText.Equals(label, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : StringTable.UnicodeRightArrow() + mobileText;
        var toolTip = $"{icon}{mobileSuffix}{StringTable.ToolTipTextSeparator()}{label}{StringTable.HelpShortcutSuffix()}";
        return new ToolbarCommandItemViewModel(label, icon, toolTip, string.Empty, string.Empty, mobileText, commandId, false, 1d, false, false);
    }

    /// <summary>
    /// Zone matching is exact, case-sensitive string equality; results are sorted by ascending
    /// Order.
    /// </summary>
    private IEnumerable<ToolbarGroupViewModel> GetGroupsInZone(string zone) => ToolbarGroups
        .Where(group => group.DockZone == zone)
        .OrderBy(group => group.Order);

    /// <summary>
    /// Returns false both for a hidden group and for an id that matches no group.
    /// </summary>
    private bool IsGroupVisible(string groupId) =>
        ToolbarGroups.FirstOrDefault(group => group.Id == groupId)?.IsVisible == true;

    /// <summary>
    /// Routes through SetGroupVisibility so the same save-and-notify path runs; blank or unknown
    /// ids are ignored.
    /// </summary>
    private void ToggleGroupVisibility(string groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        var group = ToolbarGroups.FirstOrDefault(candidate => candidate.Id == groupId);
        if (group is null)
        {
            return;
        }

        SetGroupVisibility(groupId, !group.IsVisible);
    }

    private void SetGroupVisibility(string groupId, bool isVisible)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        var group = ToolbarGroups.FirstOrDefault(candidate => candidate.Id == groupId);
        // A redundant call returns before saving or notifying.
        if (group is null || group.IsVisible == isVisible)
        {
            return;
        }

        group.IsVisible = isVisible;
        // The profile must be switched before SaveLayout, because SaveLayout copies
        // SelectedToolbarProfile into the stored layout.
        SelectedToolbarProfile = StringTable.ProfileCustom();
        SaveLayout();
        RegisterCoreItems();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Starts dragging a group. In mobile toolbar mode, dragging is allowed only while the edit
    /// mode is visible. The group's zone, orientation, order and floating position are recorded so
    /// that CancelToolbarDrag can restore them.
    /// </summary>
    public void BeginToolbarDrag(string groupId, double pointerX, double pointerY, double offsetX, double offsetY, double surfaceWidth, double surfaceHeight)
    {
        if (IsMobileToolbarMode && !IsToolbarEditModeVisible)
        {
            return;
        }

        var group = FindGroup(groupId);
        if (group is null)
        {
            return;
        }

        // If an earlier drag on a different group was never ended, its dragged flag is cleared
        // before the state is replaced, so at most one group shows as dragged.
        if (dragState is not null && !ReferenceEquals(dragState.Group, group))
        {
            dragState.Group.IsBeingDragged = false;
        }

        group.IsBeingDragged = true;

        // The grab offset is clamped into the passed size (at least 1), and the stored size is at
        // least 48 wide and 28 tall. For example, offsetX 60 with surfaceWidth 40 stores a width
        // of 48 and an offset of 40.
        dragState = new ToolbarDragState(
            group,
            group.DockZone,
            group.Orientation,
            group.Order,
            group.FloatingLeft,
            group.FloatingTop,
            pointerX,
            pointerY,
            Math.Clamp(offsetX, 0, Math.Max(1, surfaceWidth)),
            Math.Clamp(offsetY, 0, Math.Max(1, surfaceHeight)),
            Math.Max(48, surfaceWidth),
            Math.Max(28, surfaceHeight));
    }

    /// <summary>
    /// Moves the dragged group with the pointer. Until the pointer first travels 4 units from its
    /// start, moves are ignored: deltas (3,2) give about 3.6 and are skipped, while (3,3) gives
    /// about 4.24 and starts the move. After that, HasMoved stays true and small moves are followed
    /// too.
    /// </summary>
    public void UpdateToolbarDrag(double pointerX, double pointerY)
    {
        if (dragState is null)
        {
            return;
        }

        var group = dragState.Group;
        var deltaX = pointerX - dragState.StartPointerX;
        var deltaY = pointerY - dragState.StartPointerY;

        if (!dragState.HasMoved && Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY)) < 4)
        {
            return;
        }

        var movedFromPanelToFloating = false;
        // On the first real move, a docked group is detached into the floating zone as horizontal
        // and appended after the existing floating groups; a group that was already floating keeps
        // its zone and order.
        if (!dragState.HasMoved)
        {
            dragState.HasMoved = true;

            if (!group.DockZone.Equals(StringTable.DockFloating(), StringComparison.OrdinalIgnoreCase))
            {
                group.DockZone = StringTable.DockFloating();
                group.Orientation = Orientation.Horizontal;
                group.Order = GetNextOrder(StringTable.DockFloating());
                movedFromPanelToFloating = true;
            }
        }

        // Positions are clamped against the current canvas size, not the size recorded when the
        // drag began.
        var (surfaceWidth, surfaceHeight) = GetCanvasSize();

        // Subtracting the grab offset keeps the grabbed point under the pointer; the clamp keeps
        // the group inside the canvas.
        group.FloatingLeft = ClampFloatingLeft(
            pointerX - dragState.PointerOffsetX,
            dragState.Width,
            surfaceWidth);
        group.FloatingTop = ClampFloatingTop(
            pointerY - dragState.PointerOffsetY,
            dragState.Height,
            surfaceHeight);

        // Stores the hit-tested zone as PendingDockZone for EndToolbarDrag and shows or hides the
        // preview to match.
        UpdateDockPreview(pointerX, pointerY, surfaceWidth, surfaceHeight);

        // Item notifications are raised only on the step that took the group out of its panel;
        // later steps change only floating coordinates.
        if (movedFromPanelToFloating)
        {
            RegisterCoreItems();
        }
    }

    /// <summary>
    /// Finishes the drag and returns whether the group actually moved. A drag that never passed the
    /// 4-unit threshold returns false without saving or notifying. If the last update hit an edge
    /// zone, the group snaps there; otherwise it stays floating where it was dropped.
    /// </summary>
    public bool EndToolbarDrag()
    {
        if (dragState is null)
        {
            return false;
        }

        var moved = dragState.HasMoved;
        if (dragState.HasMoved && dragState.PendingDockZone is { } dock)
        {
            ApplyDockZone(dragState.Group, dock);
        }

        dragState.Group.IsBeingDragged = false;
        dragState = null;
        HideDockPreview();
        if (moved)
        {
            SelectedToolbarProfile = StringTable.ProfileCustom();
            SaveLayout();
            RegisterCoreItems();
            commandCompleted?.Invoke();
        }

        return moved;
    }

    /// <summary>
    /// Restores all five recorded placement values and clears the drag. It returns false only when
    /// no drag was active. Unlike EndToolbarDrag, it does not change the profile or save the
    /// layout, but it still raises notifications.
    /// </summary>
    public bool CancelToolbarDrag()
    {
        if (dragState is null)
        {
            return false;
        }

        var group = dragState.Group;
        group.DockZone = dragState.OriginalDockZone;
        group.Orientation = dragState.OriginalOrientation;
        group.Order = dragState.OriginalOrder;
        group.FloatingLeft = dragState.OriginalFloatingLeft;
        group.FloatingTop = dragState.OriginalFloatingTop;
        group.IsBeingDragged = false;

        dragState = null;
        HideDockPreview();
        RegisterCoreItems();
        commandCompleted?.Invoke();
        return true;
    }

    /// <summary>
    /// Snaps a group into an edge zone, with unknown names treated as top. Left and right give
    /// vertical orientation, top and bottom horizontal. The group gets the zone's next order and is
    /// made visible.
    /// </summary>
    private void ApplyDockZone(ToolbarGroupViewModel group, string dockZone)
    {
        var normalizedZone = NormalizeDockZone(dockZone);
        if (normalizedZone == StringTable.DockFloating())
        {
            // Floating placement is set by drag coordinates, not by snap zones.
            return;
        }

        group.DockZone = normalizedZone;
        group.Orientation = normalizedZone == StringTable.DockLeft() || normalizedZone == StringTable.DockRight()
            ? Orientation.Vertical
            : Orientation.Horizontal;
        group.Order = GetNextOrder(normalizedZone);
        group.IsVisible = true;
    }

    /// <summary>
    /// Public entry point that runs the same custom-profile, save and notify sequence used after
    /// visibility changes and completed drags.
    /// </summary>
    public void CommitLayoutChange()
    {
        SelectedToolbarProfile = StringTable.ProfileCustom();
        SaveLayout();
        RegisterCoreItems();
        commandCompleted?.Invoke();
    }

    private ToolbarGroupViewModel? FindGroup(string groupId)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return null;
        }

        return ToolbarGroups.FirstOrDefault(group => group.Id == groupId);
    }

    /// <summary>
    /// Returns one more than the highest order in the zone; an empty zone yields 0 through
    /// DefaultIfEmpty(-1). Existing orders 0 and 2 give 3.
    /// </summary>
    private int GetNextOrder(string zone)
    {
        return ToolbarGroups
            .Where(group => group.DockZone == zone)
            .Select(group => group.Order)
            .DefaultIfEmpty(-1)
            .Max() + 1;
    }

    /// <summary>
    /// Names must match exactly; any other value, including null or a different case, becomes the
    /// top zone.
    /// </summary>
    private static string NormalizeDockZone(string dockZone)
    {
        var isKnownZone = dockZone == StringTable.DockTop()
            || dockZone == StringTable.DockLeft()
            || dockZone == StringTable.DockRight()
            || dockZone == StringTable.DockBottom()
            || dockZone == StringTable.DockFloating();

        return isKnownZone ? dockZone : StringTable.DockTop();
    }

    /// <summary>
    /// Draws a 34-unit strip along the hit edge, spanning the full canvas in the other direction.
    /// For the right edge on an 800x600 canvas, that is left 766, top 0, width 34, height 600.
    /// </summary>
    private void UpdateDockPreview(double pointerX, double pointerY, double surfaceWidth, double surfaceHeight)
    {
        if (dragState is null)
        {
            return;
        }

        var dockZone = HitTestDockZone(pointerX, pointerY, surfaceWidth, surfaceHeight);
        dragState.PendingDockZone = dockZone;

        if (dockZone is null)
        {
            HideDockPreview();
            return;
        }

        // Math.Max keeps the strip's position at 0 or more on a canvas smaller than 34.
        ToolbarDockPreviewLeft = dockZone == StringTable.DockRight() ? Math.Max(0, surfaceWidth - 34) : 0;
        ToolbarDockPreviewTop = dockZone == StringTable.DockBottom() ? Math.Max(0, surfaceHeight - 34) : 0;
        ToolbarDockPreviewWidth = dockZone == StringTable.DockLeft() || dockZone == StringTable.DockRight() ? 34 : surfaceWidth;
        ToolbarDockPreviewHeight = dockZone == StringTable.DockTop() || dockZone == StringTable.DockBottom() ? 34 : surfaceHeight;
        IsToolbarDockPreviewVisible = true;
    }

    /// <summary>
    /// The preview geometry is zeroed as well as hidden.
    /// </summary>
    private void HideDockPreview()
    {
        IsToolbarDockPreviewVisible = false;
        ToolbarDockPreviewLeft = 0;
        ToolbarDockPreviewTop = 0;
        ToolbarDockPreviewWidth = 0;
        ToolbarDockPreviewHeight = 0;
    }

    /// <summary>
    /// Edge snapping uses a 36-unit margin, and the pointer may sit up to 36 units outside the
    /// canvas along the edge. Checks run top, bottom, left, right, so corners go to top first. The
    /// top test has no lower bound on pointerY. On an 800x600 canvas, (10,20) gives top and
    /// (400,300) gives null.
    /// </summary>
    private static string? HitTestDockZone(double pointerX, double pointerY, double surfaceWidth, double surfaceHeight)
    {
        var withinSurfaceX = pointerX >= -36 && pointerX <= surfaceWidth + 36;
        var withinSurfaceY = pointerY >= -36 && pointerY <= surfaceHeight + 36;

        if (withinSurfaceX && pointerY <= 36)
        {
            return StringTable.DockTop();
        }

        if (withinSurfaceX && pointerY >= surfaceHeight - 36)
        {
            return StringTable.DockBottom();
        }

        if (withinSurfaceY && pointerX <= 36)
        {
            return StringTable.DockLeft();
        }

        if (withinSurfaceY && pointerX >= surfaceWidth - 36)
        {
            return StringTable.DockRight();
        }

        return null;
    }

    /// <summary>
    /// Keeps the group inside the canvas, treating it as at least 48 wide. For value 900, size 120
    /// and extent 800, the limit is 680, so the result is 680; a canvas narrower than the group
    /// pins it to 0.
    /// </summary>
    private static double ClampFloatingLeft(double value, double size, double extent)
    {
        var maxOffset = Math.Max(0, extent - Math.Max(48, size));
        return Math.Clamp(value, 0, maxOffset);
    }

    /// <summary>
    /// Same clamp vertically, with a minimum height of 28.
    /// </summary>
    private static double ClampFloatingTop(double value, double size, double extent)
    {
        var maxOffset = Math.Max(0, extent - Math.Max(28, size));
        return Math.Clamp(value, 0, maxOffset);
    }

    /// <summary>
    /// Loads a named profile through layoutMapper and normalizes it; blank names are ignored. The
    /// selected profile is taken from the resolved layout rather than the argument. The layout is
    /// applied, and a clone is stored in the settings and saved.
    /// </summary>
    private void LoadProfile(string profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName))
        {
            return;
        }

        var layout = ResolveLayout(layoutMapper.LoadLayoutForProfile(profileName));
        SelectedToolbarProfile = layout.SelectedProfile;

        appSettings.ToolbarLayout = layout.Clone();
        ApplyToolbarLayout(layout, false);

        settingsStore.Save(appSettings);
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Normalizes the name and saves only when it differs from the current size; commandCompleted
    /// fires in both cases.
    /// </summary>
    private void SetToolbarSize(string sizeName)
    {
        var normalized = NormalizeToolbarSize(sizeName);
        if (SelectedToolbarSize == normalized)
        {
            commandCompleted?.Invoke();
            return;
        }

        SelectedToolbarSize = normalized;
        appSettings.ToolbarSize = normalized;
        settingsStore.Save(appSettings);
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Flips and persists move mode. Turning it off cancels any drag in progress; CancelToolbarDrag
    /// returns false and does nothing if there is none.
    /// </summary>
    private void ToggleMoveMode()
    {
        IsToolbarMoveModeEnabled = !IsToolbarMoveModeEnabled;
        appSettings.ToolbarMoveModeEnabled = IsToolbarMoveModeEnabled;
        settingsStore.Save(appSettings);

        if (!IsToolbarMoveModeEnabled)
        {
            CancelToolbarDrag();
        }

        commandCompleted?.Invoke();
    }

    private void RegisterViewItems()
    {
        OnPropertyChanged(StringTable.ViewItemsPropertyName1());
        OnPropertyChanged(StringTable.ViewItemsPropertyName2());
        OnPropertyChanged(StringTable.ViewItemsPropertyName3());
        OnPropertyChanged(StringTable.ViewItemsPropertyName4());
        OnPropertyChanged(StringTable.ViewItemsPropertyName5());
    }

    private void RegisterEditItems()
    {
        OnPropertyChanged(StringTable.EditItemsPropertyName1());
        OnPropertyChanged(StringTable.EditItemsPropertyName2());
        OnPropertyChanged(StringTable.EditItemsPropertyName3());
        OnPropertyChanged(StringTable.EditItemsPropertyName4());
        OnPropertyChanged(StringTable.EditItemsPropertyName5());
        OnPropertyChanged(StringTable.EditItemsPropertyName6());
        OnPropertyChanged(StringTable.EditItemsPropertyName7());
        OnPropertyChanged(StringTable.SharedItemsPropertyName());
    }

    /// <summary>
    /// Also raises the shared item name, which RegisterEditItems raises too.
    /// </summary>
    private void RegisterToolItems()
    {
        OnPropertyChanged(StringTable.ToolItemsPropertyName1());
        OnPropertyChanged(StringTable.ToolItemsPropertyName2());
        OnPropertyChanged(StringTable.ToolItemsPropertyName3());
        OnPropertyChanged(StringTable.ToolItemsPropertyName4());
        OnPropertyChanged(StringTable.ToolItemsPropertyName5());
        OnPropertyChanged(StringTable.ToolItemsPropertyName6());
        OnPropertyChanged(StringTable.ToolItemsPropertyName7());
        OnPropertyChanged(StringTable.ToolItemsPropertyName8());
        OnPropertyChanged(StringTable.SharedItemsPropertyName());
    }

    /// <summary>
    /// Input is trimmed and then matched exactly, so surrounding spaces are tolerated. Null, a
    /// different case or any other value falls back to the small size.
    /// </summary>
    private static string NormalizeToolbarSize(string? sizeName)
    {
        var value = sizeName?.Trim();
        if (value == StringTable.ToolbarSizeSmall())
        {
            return StringTable.ToolbarSizeSmall();
        }

        if (value == StringTable.ToolbarSizeLarge())
        {
            return StringTable.ToolbarSizeLarge();
        }

        if (value == StringTable.ToolbarSizeMedium())
        {
            return StringTable.ToolbarSizeMedium();
        }

        return StringTable.ToolbarSizeSmall();
    }

    /// <summary>
    /// In an unsupported environment, the layout goes through NormalizeSavedLayout; otherwise it
    /// goes through NormalizeLayout.
    /// </summary>
    private ToolbarLayoutSettings ResolveLayout(ToolbarLayoutSettings layout)
    {
        return IsUnsupportedEnvironment()
            ? layoutMapper.NormalizeSavedLayout(layout)
            : layoutMapper.NormalizeLayout(layout);
    }

    /// <summary>
    /// Builds a new layout from each group's ToLayout snapshot, keeping the current layout version
    /// and SelectedToolbarProfile, then persists the settings.
    /// </summary>
    private void SaveLayout()
    {
        appSettings.ToolbarLayout = new ToolbarLayoutSettings
        {
            LayoutVersion = appSettings.ToolbarLayout.LayoutVersion,
            SelectedProfile = SelectedToolbarProfile,
            Groups = ToolbarGroups.Select(group => group.ToLayout()).ToList(),
        };

        settingsStore.Save(appSettings);
    }

    /// <summary>
    /// Raises change notifications for the 36 core item property names; every layout change in this
    /// file that moves, shows, hides or restores a group calls it.
    /// </summary>
    private void RegisterCoreItems()
    {
        OnPropertyChanged(StringTable.CoreItemsPropertyName1());
        OnPropertyChanged(StringTable.CoreItemsPropertyName2());
        OnPropertyChanged(StringTable.CoreItemsPropertyName3());
        OnPropertyChanged(StringTable.CoreItemsPropertyName4());
        OnPropertyChanged(StringTable.CoreItemsPropertyName5());
        OnPropertyChanged(StringTable.CoreItemsPropertyName6());
        OnPropertyChanged(StringTable.CoreItemsPropertyName7());
        OnPropertyChanged(StringTable.CoreItemsPropertyName8());
        OnPropertyChanged(StringTable.CoreItemsPropertyName9());
        OnPropertyChanged(StringTable.CoreItemsPropertyName10());
        OnPropertyChanged(StringTable.CoreItemsPropertyName11());
        OnPropertyChanged(StringTable.CoreItemsPropertyName12());
        OnPropertyChanged(StringTable.CoreItemsPropertyName13());
        OnPropertyChanged(StringTable.CoreItemsPropertyName14());
        OnPropertyChanged(StringTable.CoreItemsPropertyName15());
        OnPropertyChanged(StringTable.CoreItemsPropertyName16());
        OnPropertyChanged(StringTable.CoreItemsPropertyName17());
        OnPropertyChanged(StringTable.CoreItemsPropertyName18());
        OnPropertyChanged(StringTable.CoreItemsPropertyName19());
        OnPropertyChanged(StringTable.CoreItemsPropertyName20());
        OnPropertyChanged(StringTable.CoreItemsPropertyName21());
        OnPropertyChanged(StringTable.CoreItemsPropertyName22());
        OnPropertyChanged(StringTable.CoreItemsPropertyName23());
        OnPropertyChanged(StringTable.CoreItemsPropertyName24());
        OnPropertyChanged(StringTable.CoreItemsPropertyName25());
        OnPropertyChanged(StringTable.CoreItemsPropertyName26());
        OnPropertyChanged(StringTable.CoreItemsPropertyName27());
        OnPropertyChanged(StringTable.CoreItemsPropertyName28());
        OnPropertyChanged(StringTable.CoreItemsPropertyName29());
        OnPropertyChanged(StringTable.CoreItemsPropertyName30());
        OnPropertyChanged(StringTable.CoreItemsPropertyName31());
        OnPropertyChanged(StringTable.CoreItemsPropertyName32());
        OnPropertyChanged(StringTable.CoreItemsPropertyName33());
        OnPropertyChanged(StringTable.CoreItemsPropertyName34());
        OnPropertyChanged(StringTable.CoreItemsPropertyName35());
        OnPropertyChanged(StringTable.CoreItemsPropertyName36());
    }
}
