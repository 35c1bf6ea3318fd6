using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CadImport;
using Checks;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using Localization;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
	// The view model the events below were wired to; ApplyViewModel compares it with the current
	// DataContext.
	private MainWindowViewModel? mainViewModel;

	// On-screen keypad state: the box it types into, its repeat keys and its layers.
	private readonly VirtualKeypadController virtualKeypad = new();
	private readonly DispatcherTimer repeatTimer = new();
	private TextBox? activeInput;
	private Button? repeatingButton;
	private bool isRepeating;
	private bool isOverlayDragging;
	private bool isToolbarVisible;
	private bool isActivating;
	private bool isKeypadUpperCase;
	private string activeKeypadLayer = string.Empty;
	private Button? toolbarToggleButton;
	private CancellationTokenSource? hoverCancellation;
	private Point hoverAnchor;
	private bool isStylusHovering;
	private bool hasRequestedPermissions;
	private bool isStylusPending;
	private double stylusWorldX;
	private double stylusWorldY;
	private string? stylusAction;
	private DataGrid? propertyGrid;
	private IInputElement? activeOverlay;

	// In-canvas text editor (the overlay over the drawing).
	private TaskCompletionSource<MTextEditorResult>? pendingResult;
	private readonly List<CadMTextParagraphFormat> paragraphFormats = new();
	private ScText? activeText;
	private ScMText? activeMText;
	private ScPoint insertionPoint;
	private float editorWorldWidth;
	private float editorWorldHeight;
	private float originalTextHeight;
	private float baseTextHeight;
	private bool isEditorOpen;
	private bool isClosing;
	private bool isSuspended;
	private bool isTextUndoPending;
	private bool isSyncingUi;
	private bool isTextEditing;
	private bool hasMigratedSupportFiles;
	private bool isConfirmingExit;
	private readonly TranslateTransform originTransform = new();
	private bool isEditorPanelDragging;
	private Point touchAnchor;
	private double editorPanelStartX;
	private double editorPanelStartY;

	// Embedded dialog panel over the canvas.
	private readonly AnchorLayoutEngine anchorLayout = new();
	private string? activeCommandName;
	private Thickness centerMargin;
	private Size? measuredSize;
	private bool isInitialized;
	private bool isSyncing;
	private bool centerOnCanvas;
	private bool? isOverlayOpen;
	private bool? pendingDialogResult;
	private Action? pendingRefreshAction;
	private Point dragAnchor;
	private double dragOffsetX;
	private double dragOffsetY;
	private Panel? canvasHost;

	// Pointer drags of the floating bar, sketchpad panel, location panel and toolbar groups.
	private Action? deferredAction;
	private bool isFloatBarDragging;
	private Point floatBarPressPosition;
	private double floatBarStartX;
	private double floatBarStartY;
	private double floatBarWidth;
	private double floatBarHeight;
	private bool hasCapturedPointer;
	private Point pointerDownPosition;
	private double sketchpadPanelStartX;
	private double sketchpadPanelStartY;
	private double _sketchpadPanelDragWidth;
	private double _sketchpadPanelDragHeight;
	private bool isLocationPanelDragging;
	private Point lastPointerPosition;
	private double locationPanelStartX;
	private double locationPanelStartY;
	private double locationPanelWidth;
	private double locationPanelHeight;
	private CancellationTokenSource? longPressCancellation;
	private bool isHoverActive;
	private Point hoverPosition;
	private bool isCursorCaptured;
	private bool isTapPending;
	private ToolbarGroupViewModel? activeToolbarGroup;
	private Point stylusDownPosition;
	private Point stylusLastPosition;

	// Selection tray and its candidate popup.
	private PolylineSelectionTrayCoordinator? trayCoordinator;
	private CadInputController? cadInputController;
	private Popup? candidatePopup;
	private StackPanel? candidatePanel;
	private readonly AnchorLayoutEngine candidatePopupLayout = new();
	private Thickness candidatePopupMargin;

	// Toolbar tooltip popup.
	private Popup? toolbarTooltipPopup;
	private TextBlock? titleText;
	private TextBlock? detailText;

	// Windows and prompts this view keeps open or pending.
	private ObjectPropertiesWindow? objectPropertiesWindow;
	private SurveyInfoDialog? surveyInfoDialog;
	private TaskCompletionSource<SurveyInfoRecord?>? _surveyInfoPromptTask;
	private TrackElevationDialog? trackElevationDialog;
	private TrackElevationDialogViewModel? trackElevationViewModel;
	private string? _lastImportStakePointsPath;
	private readonly ExportCompletionDialogs exportCompletionDialogs = new();
	private readonly ReportCompletionDialogLauncher reportCompletionDialogLauncher = new();

	// Startup runs once, after the view is loaded and has its view model.
	private bool isFormatPanelOpen;
	private bool isParagraphFormatVisible;

	public MainView()
	{
		InitializeComponent();
		OverlayBorder.RenderTransform = originTransform;
		repeatTimer.Tick += OnRepeatTimerTick;
		AttachedToVisualTree += OnViewAttached;
		Loaded += OnLoaded;
		Unloaded += OnViewDetached;
		DataContextChanged += OnViewOpened;
		SizeChanged += OnRootSizeChanged;
		cadCanvas.SegmentChanged += ForwardSegmentChanged;
		// The cursor's drawing point goes to the coordinate readout on every move over the canvas.
		cadCanvas.PointerMoved += (_, e) =>
		{
			Point cursor = e.GetPosition(cadCanvas);
			if (ViewModel?.Engine is { } engine)
				ForwardPointPicked(engine.Viewport.ScreenToWorld(cursor.X, cursor.Y));
		};
		AddHandler(KeyDownEvent, OnKeyDownAsync, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		heightTextBox2.AddHandler(KeyDownEvent, OnEditorKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		// Presses, moves and releases anywhere in the view reach the view's drag and editor
		// handling, also those the canvas, the command boxes and buttons handle themselves.
		AddHandler(PointerPressedEvent, OnCanvasPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
		AddHandler(PointerMovedEvent, OnCanvasPointerMoved, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
		AddHandler(PointerReleasedEvent, OnCanvasPointerReleased, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
		// The keypad's layer tabs and special keys carry the names the keypad code compares with;
		// its Enter key submits the command line.
		zoomOutButton.Tag = fitButton.Tag = StringTable.aRK();
		cancelButton.Tag = panButton.Tag = StringTable.aQS();
		confirmButton.Tag = windowButton.Tag = StringTable.aRk();
		keypadEscapeKey.Tag = StringTable.aRo();
		keypadBackspaceKey.Tag = StringTable.aRn();
		keypadClearKey.Tag = StringTable.BBo();
		keypadSpaceKey.Tag = StringTable.BBn();
		keypadEnterKey.Click += OnCommandLineTextChanged;
	}

	/// <summary>
	/// Null when the DataContext is not a MainWindowViewModel, so callers must check before use.
	/// </summary>
	private MainWindowViewModel ViewModel => base.DataContext as MainWindowViewModel;

	/// <summary>
	/// Throws rather than returning null, because the native file dialogs need a desktop window as
	/// owner.
	/// </summary>
	private Window DialogOwner => TopLevel.GetTopLevel(this) as Window ?? throw new PlatformNotSupportedException("Native file dialogs require a desktop window owner.");

	/// <summary>
	/// True on phones and tablets, where dialogs are hosted inside this view instead of in their own
	/// windows.
	/// </summary>
	private bool IsMobileEnvironment() => ViewModel?.IsMobileToolbarMode == true;

	/// <summary>
	/// True when the on-screen keypad layout is in use: on a mobile device with the tablet keypad
	/// enabled in the settings.
	/// </summary>
	private bool ShouldShowKeypad() => IsMobileEnvironment() && ViewModel?.TabletKeypadEnabled != false;

	/// <summary>
	/// Shows content as a dialog and completes with the result passed to the close callback that
	/// attachClose receives. With the keypad layout, unless a dialog window is open over this
	/// view's disabled window, the content sits in the panel over the canvas; otherwise it gets its
	/// own window owned by DialogOwner, modal outside the mobile environment. Closing the window or
	/// the panel any other way gives default(TResult).
	/// </summary>
	private async Task<TResult> ShowControlDialog<TResult>(
		string title,
		Control content,
		Action<Action<TResult>> attachClose,
		Action<Action<TResult>> detachClose,
		Size? size,
		bool resizable,
		bool hideTitleBar,
		bool centered,
		bool closeable)
	{
		if (ShouldShowKeypad() && (TopLevel.GetTopLevel(this) as Window)?.OwnedWindows.Any(owned => owned.IsVisible && owned.IsDialog) != true)
		{
			return await ShowEmbeddedControlDialog<TResult>(title, content, attachClose, detachClose, size, resizable, hideTitleBar, centered);
		}

		var window = new Window
		{
			Title = title,
			Content = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
			CanResize = resizable,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			SystemDecorations = hideTitleBar && !closeable ? SystemDecorations.BorderOnly : SystemDecorations.Full
		};
		if (size is Size preferred)
		{
			window.Width = preferred.Width;
			window.Height = preferred.Height;
		}
		else
		{
			window.SizeToContent = SizeToContent.WidthAndHeight;
		}

		TResult result = default!;
		Action<TResult> close = value =>
		{
			result = value;
			window.Close();
		};
		attachClose(close);
		try
		{
			if (IsMobileEnvironment())
			{
				var closed = new TaskCompletionSource();
				window.Closed += (_, _) => closed.TrySetResult();
				window.Tag = CustomPickerPanelHost.PanelWindowTag;
				window.Show(DialogOwner);
				await closed.Task;
			}
			else
			{
				await ShowModalDialogAsync<object?>(window);
			}
		}
		finally
		{
			detachClose(close);
			((ScrollViewer)window.Content!).Content = null;
		}

		return result;
	}

	/// <summary>
	/// Hosts content in the movable panel over the dimmed canvas until the close callback runs.
	/// The panel's position is remembered per title.
	/// </summary>
	private async Task<TResult> ShowEmbeddedControlDialog<TResult>(
		string title,
		Control content,
		Action<Action<TResult>> attachClose,
		Action<Action<TResult>> detachClose,
		Size? size,
		bool resizable,
		bool hideTitleBar,
		bool centered)
	{
		var completion = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		Action<TResult> close = value => completion.TrySetResult(value);
		attachClose(close);
		// A dialog opened from a panel already showing here covers it; that panel comes back once this one closes.
		var covered = contentHost.Content;
		var (coveredTitle, coveredCentered, coveredSize, coveredInitialized, coveredClose) = (activeCommandName, centerOnCanvas, measuredSize, isInitialized, pendingRefreshAction);
		var (coveredLeft, coveredTop) = (Canvas.GetLeft(minimapBorder), Canvas.GetTop(minimapBorder));
		// The panel's close button and the back button close it as its window's close box does.
		pendingRefreshAction = () => completion.TrySetResult(default!);
		activeCommandName = title;
		centerOnCanvas = centered;
		measuredSize = size;
		isInitialized = size.HasValue;
		contentHost.Content = content;
		ShowPanel();
		CenterLabelOnCanvas();
		try
		{
			return await completion.Task;
		}
		finally
		{
			detachClose(close);
			contentHost.Content = covered;
			pendingRefreshAction = coveredClose;
			if (covered != null)
			{
				(activeCommandName, centerOnCanvas, measuredSize, isInitialized) = (coveredTitle, coveredCentered, coveredSize, coveredInitialized);
				ShowPanel();
				MoveOverlay(coveredLeft, coveredTop);
			}
			else
			{
				measuredSize = null;
				isInitialized = false;
				ViewportBorder.IsVisible = false;
				ViewportBorder.IsHitTestVisible = false;
				SetOverlayDimmed(false);
				RestoreCanvasHitTest();
				isToolbarVisible = true;
				ScheduleCommandBoxFocus();
			}
		}
	}

	/// <summary>
	/// Dialog windows get the program's icon once they open.
	/// </summary>
	private static void AttachOpenedHandler(Window window)
	{
		window.Opened += (_, _) => WindowIconHelper.ApplyIcon(window);
	}

	/// <summary>
	/// A dialog that failed to open is reported on the command line and in the log.
	/// </summary>
	private void ShowCommandError(string title, Exception exception)
	{
		CloudSync2.AppLogger.LogException(exception, title);
		ViewModel?.CommandLineService.Record(title + ": " + exception.Message);
	}

	/// <summary>
	/// Built once and cached; later calls return the same popup, so the text blocks are reused.
	/// </summary>
	private Popup BuildTooltipPopup()
	{
		if (toolbarTooltipPopup != null)
		{
			return toolbarTooltipPopup;
		}

		titleText = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			FontSize = 12.0
		};
		// The dynamic resource binding follows theme changes at runtime, which a brush fixed at
		// build time would not.
		titleText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SurveyDockToolWindowNotificationForegroundBrush");
		detailText = new TextBlock
		{
			FontSize = 11.0
		};
		detailText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SurveyDockToolWindowSecondaryTextBrush");
		StackPanel stackPanel = new StackPanel
		{
			Spacing = 1.0
		};
		stackPanel.Children.Add(titleText);
		stackPanel.Children.Add(detailText);
		Border border = new Border
		{
			Padding = new Thickness(8.0, 4.0),
			BorderThickness = new Thickness(1.0),
			CornerRadius = new CornerRadius(4.0),
			Child = stackPanel
		};
		border[!Border.BackgroundProperty] = new DynamicResourceExtension("SurveyDockPanelBackgroundBrush");
		border[!Border.BorderBrushProperty] = new DynamicResourceExtension("SurveyDockWindowBorderBrush");
		toolbarTooltipPopup = new Popup
		{
			Child = border,
			Placement = PlacementMode.Bottom,
			IsLightDismissEnabled = false,
			Focusable = false
		};
		// The popup is placed in the visual tree once, on first build.
		RootGrid.Children.Add(toolbarTooltipPopup);
		return toolbarTooltipPopup;
	}

	private void ExecuteCommandLine()
	{
		MainWindowViewModel viewModel = ViewModel;
		// Without a view model there is no command to run, so the input state is left unchanged.
		if (viewModel != null)
		{
			viewModel.ExecuteCommandLine.Execute(null);
			ScheduleScrollToBottom();
			virtualKeypad.Hide();
			UpdateKeypadToggle();
			ScheduleCommandBoxFocus();
		}
	}

	private void ShowErrorState()
	{
		bool flag = IsMobileEnvironment();
		LoadingBorder.IsVisible = false;
		ResultBorder.IsVisible = false;
		ErrorText.IsVisible = true;
		RetryButton.IsVisible = true;
		SetKeypadShown(false, false);
		if (flag)
		{
			HookEditableDescendants(this);
		}
	}
}
