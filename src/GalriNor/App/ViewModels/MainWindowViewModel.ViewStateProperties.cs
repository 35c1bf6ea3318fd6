/*
 * Holds the main window's view state: toolbar layout and sizing, canvas, keypad and stylus values
 * read from the settings object, command panel docking and size, sketchpad tool and pen
 * properties, progress state for DWG/DXF import and auto overlay download, and location readouts.
 * Nearly every property writes through SetProperty, and a change can trigger a follow-up: a
 * re-registration call, notifications for derived members, forwarding to Engine.Sketchpad, or a
 * CanExecute refresh on a command. Settings-backed members read appSettings on each access, and
 * their setter methods save through settingsStore before raising notifications. The canvas toggles
 * and every sketch property setter go through Engine, so Engine must be set before they are read
 * or written.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Alignment;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using CadImport;
using Core;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Sketching;
using GalriNor.App.Controls;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Gnss;
using GalriNor.App.Services.Input;
using GalriNor.App.Views;

namespace GalriNor.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ViewModelBase
    {
        // Toolbar sizes as the settings store keeps them.
        private const string ToolbarSizeSmall = "Small";
        private const string ToolbarSizeMedium = "Medium";
        private const string ToolbarSizeLarge = "Large";

        // Toolbar profiles as the layout provider names them; a layout edited by hand is Custom.
        private const string ToolbarProfileClassicCad = ToolbarLayoutProvider.ClassicCad;
        private const string ToolbarProfileMinimal = ToolbarLayoutProvider.Minimal;
        private const string ToolbarProfileSurveyDrafting = ToolbarLayoutProvider.SurveyDrafting;
        private const string ToolbarProfileTabletField = ToolbarLayoutProvider.TabletField;
        private static string ToolbarProfileCustom => StringTable.ProfileCustom();

        // Toolbar group ids, the menu names the layout provider gives its groups.
        private const string ToolbarFileId = MenuNames.FileMenu;
        private const string ToolbarEditId = MenuNames.EditMenu;
        private const string ToolbarViewId = MenuNames.ViewMenu;
        private const string ToolbarDrawId = MenuNames.DrawMenu;
        private const string ToolbarModifyId = MenuNames.ModifyMenu;
        private const string ToolbarParcelId = MenuNames.ParcelMenu;
        private const string ToolbarLabelsId = MenuNames.LabelMenu;
        private const string ToolbarLabelToolsId = MenuNames.LabelToolsMenu;
        private const string ToolbarTextToolsId = MenuNames.TextToolsMenu;
        private const string ToolbarLayerQuickToolsId = MenuNames.LayerQuickToolsMenu;
        private const string ToolbarSeltaNoQuickToolsId = MenuNames.SeltaNoQuickToolsMenu;
        private const string ToolbarSeltaNoId = MenuNames.SeltaNoMenu;
        private const string ToolbarTinId = MenuNames.TinMenu;
        private const string ToolbarUtilitiesId = MenuNames.UtilitiesMenu;
        private const string ToolbarToolsId = MenuNames.ToolsMenu;
        private const string ToolbarPlanId = MenuNames.PlanMenu;
        private const string ToolbarReportId = MenuNames.ReportMenu;
        private const string ToolbarSimpleId = MenuNames.SimpleMenu;
        private const string ToolbarComplexId = MenuNames.ComplexMenu;
        private const string ToolbarFieldworkId = MenuNames.FieldworkMenu;
        private const string ToolbarGnssId = MenuNames.GnssMenu;
        private const string ToolbarLayersId = MenuNames.LayersMenu;
        private const string ToolbarPropertiesId = MenuNames.PropertiesMenu;
        private const string ToolbarSnapDraftingId = MenuNames.SnapDraftingMenu;
        private const string ToolbarHelpId = MenuNames.HelpMenu;

        /// <summary>
        /// Backing fields. Most are written only through their property setters so that SetProperty
        /// can raise change notifications; suppressObjectPreHighlight is the exception and never
        /// raises one.
        /// </summary>
        private SketchTool activeSketchTool;
        private string locationCoordinateReadout;
        private PositionFix locationOverlayPosition;
        private CadInputController cadInputController;
        private PolylineSelectionTrayCoordinator polylineSelectionTrayCoordinator;
        private CadDrawing engineValue;
        private double toolbarDockPreviewLeft;
        private double toolbarDockPreviewTop;
        private string selectedToolbarProfile;
        private string selectedToolbarSize;
        private string dwgDxfImportProgressStage;
        private string autoOverlayProgressDetailText;
        private GripEditor gripService;
        private ScEntity? hoveredEntity;
        private string autoOverlayProgressStatusText;
        private bool isAutoOverlayProgressIndeterminate;
        private bool suppressObjectPreHighlight;
        private bool isDwgDxfImportProgressIndeterminate;
        private bool isAutoOverlayProgressVisible;
        private bool isPropertiesPanelVisible;
        private bool isSketchLayersExpanded;
        private bool isPickboxVisible;
        private bool isDwgDxfImportProgressVisible;
        private bool isCommandPanelDockedRight;
        private bool canCancelAutoOverlayDownload;
        private bool isSketchFloatBarVertical;
        private bool canCancelDwgDxfImport;
        private bool isSketchpadPanelVisible;
        private bool isToolbarMoveModeEnabled;
        private string statusTextValue;
        private string dwgDxfImportProgressTitle;
        private double autoOverlayProgressValue;
        private double sketchFloatBarLeft;
        private double commandPanelHeight;
        private double toolbarDockPreviewWidth;
        private double toolbarDockPreviewHeight;
        private double locationPanelLeft;
        private double locationPanelTop;
        private string locationStatusText;
        private double commandPanelHistoryWidth;
        private string mainWindowTitle;
        private ScPoint? objectPropertiesCurrentVertexMarker;
        private string drawingNameValue;
        private IProjectStorageService projectStorage;
        private string dwgDxfImportProgressFileName;
        private string selectedSketchColor;
        private SketchColorOption? selectedSketchColorOption;
        private ObservableCollection<SketchLayerRow> sketchLayers;
        private string sketchNotes;
        private double sketchTextHeight;
        private double sketchOpacity;
        private double sketchThickness;
        private string selectedSketchStyle;
        private double sketchFloatBarTop;
        private string dwgDxfImportProgressMessage;
        private string dwgDxfImportProgressEntityText;
        private double sketchpadPanelTop;
        private double sketchpadPanelLeft;
        private double dwgDxfImportProgressValue;

        /// <summary>
        /// Zone lists are fetched again by zone name on every read, and each Has* flag runs Any
        /// over a fresh result, so these members hold no cached state.
        /// </summary>
        public IEnumerable<ToolbarGroupViewModel> RightToolbarGroups => GetGroupsInZone("Right");
        public IEnumerable<ToolbarGroupViewModel> BottomToolbarGroups => GetGroupsInZone("Bottom");
        public IEnumerable<ToolbarGroupViewModel> FloatingToolbarGroups => GetGroupsInZone("Floating");
        public bool HasTopToolbarGroups => TopToolbarGroups.Any();
        public bool HasLeftToolbarGroups => LeftToolbarGroups.Any();
        public bool HasRightToolbarGroups => RightToolbarGroups.Any();
        public bool HasBottomToolbarGroups => BottomToolbarGroups.Any();
        public bool HasFloatingToolbarGroups => FloatingToolbarGroups.Any();
        /// <summary>
        /// Mobile toolbar mode is decided entirely by IsUnsupportedEnvironment. It changes the
        /// flat/grouped view choice, edit mode and the size tables below.
        /// </summary>
        public bool IsMobileToolbarMode => IsUnsupportedEnvironment();
        /// <summary>
        /// The left toolbar shows a flat list only on mobile outside edit mode. The grouped view is
        /// its exact complement, so exactly one of the two is true at any time.
        /// </summary>
        public bool IsLeftToolbarFlatViewActive => IsMobileToolbarMode && !IsToolbarEditModeVisible;
        public bool IsLeftToolbarGroupedViewActive => !IsLeftToolbarFlatViewActive;

        /// <summary>
        /// Move mode is switched only from inside the class. On a real change RegisterToolItems
        /// runs after the change notification. Derived members such as IsToolbarEditModeVisible and
        /// the button texts are computed on read, and this setter raises nothing for them.
        /// </summary>
        public bool IsToolbarMoveModeEnabled
        {
            get => isToolbarMoveModeEnabled;
            private set
            {
                if (SetProperty(ref isToolbarMoveModeEnabled, value))
                {
                    RegisterToolItems();
                }
            }
        }

        public IProjectStorageService ProjectStorageService => projectStorage;
        /// <summary>
        /// Edit mode is visible only when mobile mode and move mode are both on. Truth table:
        /// desktop with move mode on still has command surfaces enabled and inline handles shown;
        /// mobile with move mode off disables nothing and hides handles; mobile with move mode on
        /// disables command surfaces and shows handles.
        /// </summary>
        public bool IsToolbarEditModeVisible => IsMobileToolbarMode && IsToolbarMoveModeEnabled;
        public bool AreToolbarCommandSurfacesEnabled => !IsToolbarEditModeVisible;
        public bool AreToolbarInlineHandlesVisible => !IsMobileToolbarMode || IsToolbarEditModeVisible;
        /// <summary>
        /// The three button labels pick a done or edit string from move mode alone, not from the
        /// mobile check.
        /// </summary>
        public string ToolbarMoveModeButtonText => IsToolbarMoveModeEnabled ? Strings.ToolbarEditModeDone : Strings.ToolbarEditModeEdit;
        public string ToolbarMoveModeMenuHeader => IsToolbarMoveModeEnabled ? Strings.ToolbarEditModeMenuDone : Strings.ToolbarEditModeMenuEdit;
        public string ToolbarMoveModeToolTip => IsToolbarMoveModeEnabled ? Strings.ToolbarEditModeToolTipDone : Strings.ToolbarEditModeToolTipEdit;

        /// <summary>
        /// The dock preview is a rectangle (left, top, width, height) plus a visibility flag. All
        /// five have private setters, so only this class moves or shows it.
        /// </summary>
        public bool IsToolbarDockPreviewVisible
        {
            get => isToolbarDockPreviewVisible;
            private set => SetProperty(ref isToolbarDockPreviewVisible, value);
        }

        public double ToolbarDockPreviewLeft
        {
            get => toolbarDockPreviewLeft;
            private set => SetProperty(ref toolbarDockPreviewLeft, value);
        }

        public double ToolbarDockPreviewTop
        {
            get => toolbarDockPreviewTop;
            private set => SetProperty(ref toolbarDockPreviewTop, value);
        }

        public double ToolbarDockPreviewWidth
        {
            get => toolbarDockPreviewWidth;
            private set => SetProperty(ref toolbarDockPreviewWidth, value);
        }

        public double ToolbarDockPreviewHeight
        {
            get => toolbarDockPreviewHeight;
            private set => SetProperty(ref toolbarDockPreviewHeight, value);
        }

        /// <summary>
        /// A real profile change runs RegisterViewItems after notifying. Setting the current value
        /// again does nothing.
        /// </summary>
        public string SelectedToolbarProfile
        {
            get => selectedToolbarProfile;
            private set
            {
                if (SetProperty(ref selectedToolbarProfile, value))
                {
                    RegisterViewItems();
                }
            }
        }

        /// <summary>
        /// Exactly one of these is true when the profile matches a known name. An unknown name
        /// makes all five false.
        /// </summary>
        public bool IsClassicCadToolbarProfile => SelectedToolbarProfile == ToolbarProfileClassicCad;
        public bool IsMinimalToolbarProfile => SelectedToolbarProfile == ToolbarProfileMinimal;
        public bool IsSurveyDraftingToolbarProfile => SelectedToolbarProfile == ToolbarProfileSurveyDrafting;
        public bool IsTabletFieldToolbarProfile => SelectedToolbarProfile == ToolbarProfileTabletField;
        public bool IsCustomToolbarProfile => SelectedToolbarProfile == ToolbarProfileCustom;

        /// <summary>
        /// A real size change runs RegisterEditItems after notifying.
        /// </summary>
        public string SelectedToolbarSize
        {
            get => selectedToolbarSize;
            private set
            {
                if (SetProperty(ref selectedToolbarSize, value))
                {
                    RegisterEditItems();
                }
            }
        }

        public bool IsSmallToolbarSize => SelectedToolbarSize == ToolbarSizeSmall;
        public bool IsMediumToolbarSize => SelectedToolbarSize == ToolbarSizeMedium;
        public bool IsLargeToolbarSize => SelectedToolbarSize == ToolbarSizeLarge;
        /// <summary>
        /// Button size in pixels. Small is 22 in every mode; Large is 34 on desktop and 40 on
        /// mobile; anything else is 28 on desktop and 32 on mobile.
        /// </summary>
        public double ToolbarButtonSize => SelectedToolbarSize switch
        {
            ToolbarSizeSmall => 22,
            ToolbarSizeLarge => IsMobileToolbarMode ? 40 : 34,
            _ => IsMobileToolbarMode ? 32 : 28
        };
        /// <summary>
        /// Icon size follows the same three-way split as the buttons: Small 14, Large 20 or 24 on
        /// mobile, default 16 or 20 on mobile.
        /// </summary>
        public double ToolbarIconSize => SelectedToolbarSize switch
        {
            ToolbarSizeSmall => 14,
            ToolbarSizeLarge => IsMobileToolbarMode ? 24 : 20,
            _ => IsMobileToolbarMode ? 20 : 16
        };
        /// <summary>
        /// Both arms of each ternary are equal, so spacing depends only on size: Small 1, Large 3,
        /// anything else 2.
        /// </summary>
        public double ToolbarSpacing => SelectedToolbarSize switch
        {
            ToolbarSizeSmall => IsMobileToolbarMode ? 1 : 1,
            ToolbarSizeLarge => IsMobileToolbarMode ? 3 : 3,
            _ => IsMobileToolbarMode ? 2 : 2
        };
        /// <summary>
        /// Worked example: Medium on mobile gives 32 + 2 = 34 per slot; Small on desktop gives 22 +
        /// 1 = 23.
        /// </summary>
        public double ToolbarButtonSlotSize => ToolbarButtonSize + ToolbarSpacing;
        /// <summary>
        /// In mobile edit mode each docked item is at least 38 high. Small (22) and Medium on
        /// mobile (32) both become 38, while Large on mobile keeps 40. Outside edit mode the button
        /// size is used unchanged.
        /// </summary>
        public double ToolbarDockedGroupItemHeight => IsToolbarEditModeVisible
            ? Math.Max(ToolbarButtonSize, 38)
            : ToolbarButtonSize;

        /// <summary>
        /// Each flag asks IsGroupVisible about one group id from the constants above.
        /// </summary>
        public bool IsFileToolbarVisible => IsGroupVisible(ToolbarFileId);
        public bool IsEditToolbarVisible => IsGroupVisible(ToolbarEditId);
        public bool IsViewToolbarVisible => IsGroupVisible(ToolbarViewId);
        public bool IsDrawToolbarVisible => IsGroupVisible(ToolbarDrawId);
        public bool IsModifyToolbarVisible => IsGroupVisible(ToolbarModifyId);
        public bool IsParcelToolbarVisible => IsGroupVisible(ToolbarParcelId);
        public bool IsLabelToolbarVisible => IsGroupVisible(ToolbarLabelsId);
        public bool IsLabelToolsToolbarVisible => IsGroupVisible(ToolbarLabelToolsId);
        public bool IsTextToolsToolbarVisible => IsGroupVisible(ToolbarTextToolsId);
        public bool IsLayerQuickToolsToolbarVisible => IsGroupVisible(ToolbarLayerQuickToolsId);
        public bool IsSeltaNoQuickToolsToolbarVisible => IsGroupVisible(ToolbarSeltaNoQuickToolsId);
        public bool IsSeltaNoToolbarVisible => IsGroupVisible(ToolbarSeltaNoId);
        public bool IsTinToolbarVisible => IsGroupVisible(ToolbarTinId);
        public bool IsUtilitiesToolbarVisible => IsGroupVisible(ToolbarUtilitiesId);
        public bool IsToolsToolbarVisible => IsGroupVisible(ToolbarToolsId);
        public bool IsPlanToolbarVisible => IsGroupVisible(ToolbarPlanId);
        public bool IsReportToolbarVisible => IsGroupVisible(ToolbarReportId);
        public bool IsSimpleToolbarVisible => IsGroupVisible(ToolbarSimpleId);
        public bool IsComplexToolbarVisible => IsGroupVisible(ToolbarComplexId);
        public bool IsFieldworkToolbarVisible => IsGroupVisible(ToolbarFieldworkId);
        public bool IsGnssToolbarVisible => IsGroupVisible(ToolbarGnssId);
        public bool IsLayersToolbarVisible => IsGroupVisible(ToolbarLayersId);
        public bool IsPropertiesToolbarVisible => IsGroupVisible(ToolbarPropertiesId);
        public bool IsSnapDraftingToolbarVisible => IsGroupVisible(ToolbarSnapDraftingId);
        public bool IsHelpToolbarVisible => IsGroupVisible(ToolbarHelpId);

        /// <summary>
        /// Engine is replaced only from inside the class, and a binding is notified on replacement.
        /// The canvas toggle flags below are not re-notified here.
        /// </summary>
        public CadDrawing Engine
        {
            get => engineValue;
            private set => SetProperty(ref engineValue, value);
        }
        public CadInputController CommandManager => cadInputController;
        public GripEditor GripService => gripService;
        public PolylineSelectionTrayCoordinator PolylineSelectionTrayCoordinator => polylineSelectionTrayCoordinator;
        /// <summary>
        /// The theme check ignores case, so "dark" and "DARK" both count as a dark canvas. Any
        /// other value gives a light canvas.
        /// </summary>
        public bool IsDarkCanvas => appSettings.CanvasTheme.Equals("Dark", StringComparison.OrdinalIgnoreCase);
        public int CrosshairPercent => appSettings.CrosshairPercent;
        public double PickboxSize => appSettings.PickboxSize;
        public double OsnapMarkerSize => appSettings.OsnapMarkerSize;
        public bool TabletKeypadAlphaUppercase => appSettings.TabletKeypadAlphaUppercase;
        public bool TabletKeypadEnabled => appSettings.TabletKeypadEnabled;
        public VirtualKeypadMode VirtualKeypadMode => appSettings.VirtualKeypadMode;
        /// <summary>
        /// Only Auto and Pinned have their own labels. Off, and any other value, shows the Hidden
        /// text.
        /// </summary>
        public string VirtualKeypadModeText => appSettings.VirtualKeypadMode switch
        {
            VirtualKeypadMode.Auto => Strings.SettingsVirtualKeypadModeAuto,
            VirtualKeypadMode.Pinned => Strings.SettingsVirtualKeypadModePinned,
            _ => Strings.SettingsVirtualKeypadModeHidden
        };
        /// <summary>
        /// Derived from the mode rather than read from appSettings.ShowCadTouchKeyboard.
        /// SetVirtualKeypadMode keeps the two in step.
        /// </summary>
        public bool ShowCadTouchKeyboard => appSettings.VirtualKeypadMode == VirtualKeypadMode.Pinned;
        /// <summary>
        /// The ??= stores a default settings object in appSettings the first time this is read,
        /// without saving it. The getter returns the result of Clone rather than the stored
        /// instance.
        /// </summary>
        public TabletInteractionSettings TabletInteractionSettings => (appSettings.TabletInteraction ??= new TabletInteractionSettings()).Clone();
        /// <summary>
        /// Each stylus getter fills in a default AndroidStylusSettings on first read, the same way
        /// as above. So a read can change appSettings in memory, but it never saves it.
        /// </summary>
        public bool StylusHoverCursorEnabled
        {
            get => (appSettings.AndroidStylus ??= new AndroidStylusSettings()).HoverCursorEnabled;
        }
        public bool StylusToolbarTooltipsEnabled
        {
            get => (appSettings.AndroidStylus ??= new AndroidStylusSettings()).ToolbarTooltipsEnabled;
        }
        public bool StylusPreHighlightEnabled
        {
            get => (appSettings.AndroidStylus ??= new AndroidStylusSettings()).PreHighlightEnabled;
        }
        public AndroidStylusButtonAction StylusButton1Action
        {
            get => (appSettings.AndroidStylus ??= new AndroidStylusSettings()).Button1Action;
        }
        public AndroidStylusButtonAction StylusButton2Action
        {
            get => (appSettings.AndroidStylus ??= new AndroidStylusSettings()).Button2Action;
        }
        public AndroidStylusEraserAction StylusEraserEndAction
        {
            get => (appSettings.AndroidStylus ??= new AndroidStylusSettings()).EraserEndAction;
        }
        /// <summary>
        /// A plain field with no change notification. A bound view will not see a new value until
        /// it reads the property again.
        /// </summary>
        public bool SuppressObjectPreHighlight
        {
            get => suppressObjectPreHighlight;
            set => suppressObjectPreHighlight = value;
        }

        /// <summary>
        /// Returns early when nothing would change, so the settings store is written only on a real
        /// change. The save happens before the notification.
        /// </summary>
        public void SetTabletKeypadAlphaUppercase(bool value)
        {
            if (appSettings.TabletKeypadAlphaUppercase == value)
            {
                return;
            }

            appSettings.TabletKeypadAlphaUppercase = value;
            settingsStore.Save(appSettings);
            OnPropertyChanged(nameof(TabletKeypadAlphaUppercase));
        }

        /// <summary>
        /// Maps the pinned flag onto the mode setter, so validation, saving and notifications all
        /// run there.
        /// </summary>
        public void SetVirtualKeypadPinned(bool value)
        {
            // Unpinning selects Off, not Auto.
            SetVirtualKeypadMode(value
                ? VirtualKeypadMode.Pinned
                : VirtualKeypadMode.Off);
        }

        /// <summary>
        /// An undefined enum value, such as an out-of-range integer cast, is replaced with the
        /// platform default: Auto on Android, Off elsewhere. The equality check runs after that
        /// replacement, so a bad value that maps to the current mode saves nothing.
        /// </summary>
        public void SetVirtualKeypadMode(VirtualKeypadMode value)
        {
            if (!Enum.IsDefined(value))
            {
                value = OperatingSystem.IsAndroid() ? VirtualKeypadMode.Auto : VirtualKeypadMode.Off;
            }

            if (appSettings.VirtualKeypadMode == value)
            {
                return;
            }

            // The mode and the stored ShowCadTouchKeyboard flag are written together, so the flag
            // is true only when the mode is Pinned. Both are saved in one call before the three
            // notifications.
            appSettings.VirtualKeypadMode = value;
            appSettings.ShowCadTouchKeyboard = value == VirtualKeypadMode.Pinned;
            settingsStore.Save(appSettings);
            OnPropertyChanged(nameof(TabletKeypadEnabled));
            OnPropertyChanged(nameof(ShowCadTouchKeyboard));
            OnPropertyChanged(nameof(VirtualKeypadMode));
        }
        /// <summary>
        /// These read Engine's settings directly on each access, and nothing in this file raises
        /// change notifications for them.
        /// </summary>
        public bool IsGridVisible => Engine.GridSettings.GridEnabled;
        public bool IsSnapToGridEnabled => Engine.GridSettings.SnapToGridEnabled;
        public bool IsOsnapEnabled => Engine.OsnapSettings.Enabled;
        public bool IsOrthoModeEnabled => Engine.OrthoModeEnabled;
        public bool IsPolarTrackingEnabled => Engine.PolarTrackingEnabled;
        /// <summary>
        /// A dock change also notifies the bottom flag, the toggle label and the size text, because
        /// all three are computed from this value.
        /// </summary>
        public bool IsCommandPanelDockedRight
        {
            get => isCommandPanelDockedRight;
            private set
            {
                if (SetProperty(ref isCommandPanelDockedRight, value))
                {
                    OnPropertyChanged(nameof(IsCommandPanelDockedBottom));
                    OnPropertyChanged(nameof(CommandPanelDockToggleText));
                    OnPropertyChanged(nameof(CommandPanelSizeText));
                }
            }
        }
        public bool IsCommandPanelDockedBottom => !IsCommandPanelDockedRight;
        public bool IsPropertiesPanelVisible
        {
            get => isPropertiesPanelVisible;
            private set => SetProperty(ref isPropertiesPanelVisible, value);
        }
        /// <summary>
        /// A fixed width. Its text form always reads "320px".
        /// </summary>
        public double CommandPanelWidth => 320;
        public string CommandPanelWidthText => $"{CommandPanelWidth:0}px";
        /// <summary>
        /// The value is clamped to 320–1600 before it is compared and stored. Setting 2000 stores
        /// 1600; setting 2000 again while it is 1600 raises nothing.
        /// </summary>
        public double CommandPanelHistoryWidth
        {
            get => commandPanelHistoryWidth;
            private set
            {
                if (SetProperty(ref commandPanelHistoryWidth, Math.Clamp(value, 320, 1600)))
                {
                    OnPropertyChanged(nameof(CommandPanelSizeText));
                }
            }
        }
        /// <summary>
        /// The height is clamped to 170–520. For example, 100 is stored as 170 and 600 as 520. A
        /// real change also refreshes the size text.
        /// </summary>
        public double CommandPanelHeight
        {
            get => commandPanelHeight;
            private set
            {
                if (SetProperty(ref commandPanelHeight, Math.Clamp(value, 170, 520)))
                {
                    OnPropertyChanged(nameof(CommandPanelSizeText));
                }
            }
        }
        /// <summary>
        /// The size text shows the height when the panel is docked right and the history width when
        /// it is docked bottom, rounded to whole pixels.
        /// </summary>
        public string CommandPanelSizeText => IsCommandPanelDockedRight
            ? $"{CommandPanelHeight:0}px"
            : $"{CommandPanelHistoryWidth:0}px";
        /// <summary>
        /// The toggle label names the other dock side: docked right offers bottom, and the reverse.
        /// </summary>
        public string CommandPanelDockToggleText => IsCommandPanelDockedRight ? Strings.CommandPanelDockBottom : Strings.CommandPanelDockRight;
        public bool IsPickboxVisible
        {
            get => isPickboxVisible;
            private set => SetProperty(ref isPickboxVisible, value);
        }
        public bool IsSketchpadPanelVisible
        {
            get => isSketchpadPanelVisible;
            private set => SetProperty(ref isSketchpadPanelVisible, value);
        }
        /// <summary>
        /// Panel positions are clamped at zero, so a negative drag position pins the panel to the
        /// left or top edge. There is no upper bound here.
        /// </summary>
        public double SketchpadPanelLeft
        {
            get => sketchpadPanelLeft;
            private set => SetProperty(ref sketchpadPanelLeft, Math.Max(0, value));
        }
        public double LocationPanelLeft
        {
            get => locationPanelLeft;
            private set => SetProperty(ref locationPanelLeft, Math.Max(0, value));
        }
        public double LocationPanelTop
        {
            get => locationPanelTop;
            private set => SetProperty(ref locationPanelTop, Math.Max(0, value));
        }
        public double SketchpadPanelTop
        {
            get => sketchpadPanelTop;
            private set => SetProperty(ref sketchpadPanelTop, Math.Max(0, value));
        }
        /// <summary>
        /// A real tool change notifies every one of the thirteen IsSketch*Selected flags, because
        /// each is computed from this value.
        /// </summary>
        public SketchTool SelectedSketchTool
        {
            get => activeSketchTool;
            private set
            {
                if (SetProperty(ref activeSketchTool, value))
                {
                    OnPropertyChanged(nameof(IsSketchPenSelected));
                    OnPropertyChanged(nameof(IsSketchHandwritingSelected));
                    OnPropertyChanged(nameof(IsSketchHighlighterSelected));
                    OnPropertyChanged(nameof(IsSketchEraserSelected));
                    OnPropertyChanged(nameof(IsSketchArrowSelected));
                    OnPropertyChanged(nameof(IsSketchEllipseSelected));
                    OnPropertyChanged(nameof(IsSketchRectangleSelected));
                    OnPropertyChanged(nameof(IsSketchTextSelected));
                    OnPropertyChanged(nameof(IsSketchBrushSelected));
                    OnPropertyChanged(nameof(IsSketchMarkerSelected));
                    OnPropertyChanged(nameof(IsSketchCalligraphySelected));
                    OnPropertyChanged(nameof(IsSketchLineSelected));
                    OnPropertyChanged(nameof(IsSketchFillSelected));
                }
            }
        }
        /// <summary>
        /// A real color change is forwarded to the sketchpad as the first of five
        /// SetCurrentProperties arguments, with the other four passed as null. The thickness,
        /// opacity, text height and note setters below each fill one other slot the same way.
        /// </summary>
        public string SelectedSketchColor
        {
            get => selectedSketchColor;
            set
            {
                if (SetProperty(ref selectedSketchColor, value))
                {
                    Engine.Sketchpad.SetCurrentProperties(value, null, null, null, null);
                }
            }
        }
        /// <summary>
        /// A null option is stored, but the color stays unchanged. A non-null option sets
        /// SelectedSketchColor, which forwards only if the color actually differs.
        /// </summary>
        public SketchColorOption? SelectedSketchColorOption
        {
            get => selectedSketchColorOption;
            set
            {
                if (SetProperty(ref selectedSketchColorOption, value) && value != null)
                {
                    SelectedSketchColor = value.Color;
                }
            }
        }
        /// <summary>
        /// Thickness goes in the second slot, narrowed to float.
        /// </summary>
        public double SketchThickness
        {
            get => sketchThickness;
            set
            {
                if (SetProperty(ref sketchThickness, value))
                {
                    Engine.Sketchpad.SetCurrentProperties(null, (float)value, null, null, null);
                }
            }
        }
        /// <summary>
        /// Opacity goes in the third slot, narrowed to float.
        /// </summary>
        public double SketchOpacity
        {
            get => sketchOpacity;
            set
            {
                if (SetProperty(ref sketchOpacity, value))
                {
                    Engine.Sketchpad.SetCurrentProperties(null, null, (float)value, null, null);
                }
            }
        }
        /// <summary>
        /// Text height goes in the fourth slot. It also refreshes its display text, which is
        /// computed from this value.
        /// </summary>
        public double SketchTextHeight
        {
            get => sketchTextHeight;
            set
            {
                if (SetProperty(ref sketchTextHeight, value))
                {
                    Engine.Sketchpad.SetCurrentProperties(null, null, null, (float)value, null);
                    OnPropertyChanged(nameof(SketchTextHeightText));
                }
            }
        }
        /// <summary>
        /// The custom format keeps up to two decimals and appends "px" literally: 12.5 gives
        /// "12.5px" and 12 gives "12px".
        /// </summary>
        public string SketchTextHeightText => $"{SketchTextHeight:0.##px}";
        /// <summary>
        /// The note text goes in the fifth slot of SetCurrentProperties.
        /// </summary>
        public string SketchNoteText
        {
            get => sketchNotes;
            set
            {
                if (SetProperty(ref sketchNotes, value))
                {
                    Engine.Sketchpad.SetCurrentProperties(null, null, null, null, value);
                }
            }
        }
        public bool IsSketchPenSelected => SelectedSketchTool == SketchTool.Pen;
        public bool IsSketchHandwritingSelected => SelectedSketchTool == SketchTool.Handwriting;
        public bool IsSketchHighlighterSelected => SelectedSketchTool == SketchTool.Highlighter;
        public bool IsSketchEraserSelected => SelectedSketchTool == SketchTool.Eraser;
        public bool IsSketchArrowSelected => SelectedSketchTool == SketchTool.Arrow;
        public bool IsSketchEllipseSelected => SelectedSketchTool == SketchTool.Ellipse;
        public bool IsSketchRectangleSelected => SelectedSketchTool == SketchTool.Rectangle;
        public bool IsSketchTextSelected => SelectedSketchTool == SketchTool.Text;
        public bool IsSketchBrushSelected => SelectedSketchTool == SketchTool.Brush;
        public bool IsSketchMarkerSelected => SelectedSketchTool == SketchTool.Marker;
        public bool IsSketchCalligraphySelected => SelectedSketchTool == SketchTool.Calligraphy;
        public bool IsSketchLineSelected => SelectedSketchTool == SketchTool.Line;
        public bool IsSketchFillSelected => SelectedSketchTool == SketchTool.Fill;
        /// <summary>
        /// The style name is forwarded through SetStyle rather than SetCurrentProperties, and only
        /// on a real change.
        /// </summary>
        public string SelectedSketchStyle
        {
            get => selectedSketchStyle;
            set
            {
                if (SetProperty(ref selectedSketchStyle, value))
                {
                    Engine.Sketchpad.SetStyle(value);
                }
            }
        }
        public bool IsSketchLayersExpanded
        {
            get => isSketchLayersExpanded;
            set => SetProperty(ref isSketchLayersExpanded, value);
        }
        /// <summary>
        /// Exposes the live collection itself, so a view bound to it sees rows as they are added or
        /// removed.
        /// </summary>
        public ObservableCollection<SketchLayerRow> SketchLayerRows => sketchLayers;
        /// <summary>
        /// Changing the bar's direction also notifies the derived Orientation value that the view
        /// binds to.
        /// </summary>
        public bool IsSketchFloatBarVertical
        {
            get => isSketchFloatBarVertical;
            set
            {
                if (SetProperty(ref isSketchFloatBarVertical, value))
                {
                    OnPropertyChanged(nameof(SketchFloatBarOrientation));
                }
            }
        }
        /// <summary>
        /// Reads the backing field directly: vertical when the flag is set, horizontal otherwise.
        /// </summary>
        public Orientation SketchFloatBarOrientation => isSketchFloatBarVertical ? Orientation.Vertical : Orientation.Horizontal;
        /// <summary>
        /// Float bar coordinates are clamped at zero like the panel positions above.
        /// </summary>
        public double SketchFloatBarLeft
        {
            get => sketchFloatBarLeft;
            private set => SetProperty(ref sketchFloatBarLeft, Math.Max(0, value));
        }
        public double SketchFloatBarTop
        {
            get => sketchFloatBarTop;
            private set => SetProperty(ref sketchFloatBarTop, Math.Max(0, value));
        }
        /// <summary>
        /// The entity under the pointer, or null when there is none. Set only from inside the
        /// class.
        /// </summary>
        public ScEntity? HoverEntity
        {
            get => hoveredEntity;
            private set => SetProperty(ref hoveredEntity, value);
        }
        public ScPoint? ObjectPropertiesCurrentVertexMarker
        {
            get => objectPropertiesCurrentVertexMarker;
            private set => SetProperty(ref objectPropertiesCurrentVertexMarker, value);
        }
        /// <summary>
        /// A real position change asks CenterToLocationCommand to re-query CanExecute. If that
        /// command is not a RelayCommand, the cast gives null and the refresh is skipped.
        /// </summary>
        public PositionFix LocationOverlayPosition
        {
            get => locationOverlayPosition;
            private set
            {
                if (SetProperty(ref locationOverlayPosition, value))
                {
                    (CenterToLocationCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// The drawing name and window title are separate values, each set on its own from inside
        /// the class.
        /// </summary>
        public string DrawingName
        {
            get => drawingNameValue;
            private set => SetProperty(ref drawingNameValue, value);
        }

        public string MainWindowTitle
        {
            get => mainWindowTitle;
            private set => SetProperty(ref mainWindowTitle, value);
        }

        public string StatusText
        {
            get => statusTextValue;
            private set => SetProperty(ref statusTextValue, value);
        }
        /// <summary>
        /// The DWG/DXF import progress state: visibility, title, file name, stage, message, entity
        /// text, a numeric value and an indeterminate flag. All have private setters.
        /// </summary>
        public bool IsDwgDxfImportProgressVisible
        {
            get => isDwgDxfImportProgressVisible;
            private set => SetProperty(ref isDwgDxfImportProgressVisible, value);
        }
        public string DwgDxfImportProgressTitle
        {
            get => dwgDxfImportProgressTitle;
            private set => SetProperty(ref dwgDxfImportProgressTitle, value);
        }
        public string DwgDxfImportProgressFileName
        {
            get => dwgDxfImportProgressFileName;
            private set => SetProperty(ref dwgDxfImportProgressFileName, value);
        }
        public string DwgDxfImportProgressStage
        {
            get => dwgDxfImportProgressStage;
            private set => SetProperty(ref dwgDxfImportProgressStage, value);
        }
        public string DwgDxfImportProgressMessage
        {
            get => dwgDxfImportProgressMessage;
            private set => SetProperty(ref dwgDxfImportProgressMessage, value);
        }
        public string DwgDxfImportProgressEntityText
        {
            get => dwgDxfImportProgressEntityText;
            private set => SetProperty(ref dwgDxfImportProgressEntityText, value);
        }
        public double DwgDxfImportProgressValue
        {
            get => dwgDxfImportProgressValue;
            private set => SetProperty(ref dwgDxfImportProgressValue, value);
        }
        public bool IsDwgDxfImportProgressIndeterminate
        {
            get => isDwgDxfImportProgressIndeterminate;
            private set => SetProperty(ref isDwgDxfImportProgressIndeterminate, value);
        }
        /// <summary>
        /// A change in cancellability refreshes CancelDwgDxfImportCommand's CanExecute, so the
        /// cancel button tracks this flag. A command of another type is skipped.
        /// </summary>
        public bool CanCancelDwgDxfImport
        {
            get => canCancelDwgDxfImport;
            private set
            {
                if (SetProperty(ref canCancelDwgDxfImport, value))
                {
                    (CancelDwgDxfImportCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// The auto overlay progress state mirrors the import group: visibility, status and detail
        /// text, a numeric value and an indeterminate flag.
        /// </summary>
        public bool IsAutoOverlayProgressVisible
        {
            get => isAutoOverlayProgressVisible;
            private set => SetProperty(ref isAutoOverlayProgressVisible, value);
        }
        public string AutoOverlayProgressStatusText
        {
            get => autoOverlayProgressStatusText;
            private set => SetProperty(ref autoOverlayProgressStatusText, value);
        }
        public string AutoOverlayProgressDetailText
        {
            get => autoOverlayProgressDetailText;
            private set => SetProperty(ref autoOverlayProgressDetailText, value);
        }
        public double AutoOverlayProgressValue
        {
            get => autoOverlayProgressValue;
            private set => SetProperty(ref autoOverlayProgressValue, value);
        }
        public bool IsAutoOverlayProgressIndeterminate
        {
            get => isAutoOverlayProgressIndeterminate;
            private set => SetProperty(ref isAutoOverlayProgressIndeterminate, value);
        }
        /// <summary>
        /// A change refreshes CancelAutoOverlayDownloadCommand's CanExecute in the same way as the
        /// import cancel flag.
        /// </summary>
        public bool CanCancelAutoOverlayDownload
        {
            get => canCancelAutoOverlayDownload;
            private set
            {
                if (SetProperty(ref canCancelAutoOverlayDownload, value))
                {
                    (CancelAutoOverlayDownloadCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }
        /// <summary>
        /// Location status and coordinate readout are plain strings for the location panel, set
        /// only from inside the class.
        /// </summary>
        public string LocationStatusText
        {
            get => locationStatusText;
            private set => SetProperty(ref locationStatusText, value);
        }
        public string LocationCoordinateReadout
        {
            get => locationCoordinateReadout;
            private set => SetProperty(ref locationCoordinateReadout, value);
        }
    }
}
