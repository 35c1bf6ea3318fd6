/*
 * Sizes and places a draggable floating panel on the surface canvas, and routes focus from text
 * boxes, data grid cell editors, tab pages and item containers to an on-screen keypad. ApplyLayout
 * turns the canvas size, keypad visibility, the content's target size and the header height into
 * size limits for the panel, then picks scaling or scrollbars for its content. MoveOverlay reruns
 * that layout and clamps the panel's canvas position, and pointer drags on the minimap grid feed
 * it. HookEditableDescendants walks a visual subtree and subscribes the handlers that attach, show
 * or release the keypad; new containers, tab switches and panel refreshes rehook later through
 * small state objects posted to the UI dispatcher at background priority. The shared fields
 * activeInput, propertyGrid and activeOverlay record which input and which grid edit currently own
 * the keypad.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using GalriNor.App.Services.Input;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Recomputes the panel's size limits from the canvas size. When the keypad is shown, the
        /// content is measured once into measuredSize and then scaled to fit; when it is not, an
        /// initialized view with a usable target size gets a fitted layout without scaling. The
        /// resulting SafeMargin is kept in centerMargin for clamping in MoveOverlay. With
        /// deferVirtualKeypadResolution set and the viewport border visible, the panel's current
        /// position is clamped again; MoveOverlay calls back in with false, so this does not
        /// recurse.
        /// </summary>
        void ApplyLayout(bool deferVirtualKeypadResolution)
        {
            var viewportWidth = SurfaceCanvas.Bounds.Width;
            var viewportHeight = SurfaceCanvas.Bounds.Height;
            // Before the first layout pass the canvas has zero size; nothing is computed and the
            // panel keeps its previous limits.
            if (viewportWidth <= 0 || viewportHeight <= 0)
            {
                return;
            }

            var showsVirtualKeypad = ShouldShowKeypad();
            // Every numeric inset argument is zero, so this safe area depends only on whether the
            // keypad is shown.
            var keypadSafeArea = global::Alignment.InsetCalculator.BuildInsets(showsVirtualKeypad, default, 0, 0, 0, 0, 0);
            var interactiveLayout = global::Alignment.ConstraintFactory.CreateConstraints(new Size(viewportWidth, viewportHeight), showsVirtualKeypad, keypadSafeArea, ResolveTargetSize(), GetHeaderHeight());

            var usesAdaptiveLayout = showsVirtualKeypad;
            // measuredSize is a cache: it is filled only while the keypad layout is active and
            // nothing is cached yet, and ResolveTargetSize returns it from then on.
            if (usesAdaptiveLayout && !measuredSize.HasValue && contentHost.Content is Control content)
            {
                // Width left after both side margins, floored at 1 so measuring never gets a zero
                // or negative width; e.g. a 400 wide canvas with margins of 16 on each side gives
                // 368.
                var availableWidth = System.Math.Max(1, viewportWidth - interactiveLayout.SafeMargin.Left - interactiveLayout.SafeMargin.Right);
                measuredSize = global::Alignment.SizeCalculator.MeasureDesiredSize(content, availableWidth);
            }

            double fittedContentScale = 1;
            // Keypad shown and a usable target size: the scaled layout replaces the constraints,
            // and the returned factor goes to ApplyScrollMode.
            if (usesAdaptiveLayout && ResolveTargetSize() is Size preferredSize && IsValidDimension(preferredSize.Width) && IsValidDimension(preferredSize.Height))
            {
                (interactiveLayout, fittedContentScale) = global::Alignment.SizeCalculator.CalculateScaledLayout
                    (
                        new Size(viewportWidth, viewportHeight),
                        showsVirtualKeypad,
                        keypadSafeArea.CombinedInsets,
                        preferredSize,
                        GetHeaderHeight(),
                        isSyncing,
                        0.5
                    );
            }
            else if (isInitialized && ResolveTargetSize() is Size retainedSize && IsValidDimension(retainedSize.Width) && IsValidDimension(retainedSize.Height))
            {
                // No keypad but the view is initialized: the layout fits the retained size while
                // fittedContentScale stays 1, and ApplyScrollMode will enable scrollbars.
                interactiveLayout = global::Alignment.SizeCalculator.CalculateFittedLayout
                    (
                        new Size(viewportWidth, viewportHeight),
                        showsVirtualKeypad,
                        keypadSafeArea.CombinedInsets,
                        retainedSize,
                        GetHeaderHeight(),
                        isSyncing
                    );
            }
            else if (usesAdaptiveLayout)
            {
                // Keypad shown but no usable target size: the basic constraints are kept, as the
                // copy SizeCalculator.Clone returns.
                interactiveLayout = global::Alignment.SizeCalculator.Clone(interactiveLayout);
            }

            // Scaling versus scrolling follows keypad visibility: scrollbars off and possible
            // shrinking while it is shown, scrollbars on and no transform otherwise.
            ApplyScrollMode(fittedContentScale, usesAdaptiveLayout);
            centerMargin = interactiveLayout.SafeMargin;

            // The panel border takes all six size values from whichever layout was chosen above.
            minimapBorder.MinWidth = interactiveLayout.MinWidth;
            minimapBorder.MinHeight = interactiveLayout.MinHeight;
            minimapBorder.MaxWidth = interactiveLayout.MaxWidth;
            minimapBorder.MaxHeight = interactiveLayout.MaxHeight;
            minimapBorder.Width = interactiveLayout.Width;
            minimapBorder.Height = interactiveLayout.Height;

            // Clamping again keeps the panel within the new bounds after the canvas or keypad
            // state changes.
            if (deferVirtualKeypadResolution && ViewportBorder.IsVisible)
            {
                MoveOverlay(Canvas.GetLeft(minimapBorder), Canvas.GetTop(minimapBorder));
            }
        }

        /// <summary>
        /// With placeContent, scrolling is off and the content shrinks through a layout transform
        /// only when contentScale is below 1; e.g. 0.8 scales both axes to 80%, while 1 or more
        /// clears the transform, so content is never enlarged. Without it, scrollbars appear as
        /// needed and any transform is removed.
        /// </summary>
        void ApplyScrollMode(double contentScale, bool placeContent)
        {
            if (placeContent)
            {
                minimapScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                minimapScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                layoutTransformHost.LayoutTransform = contentScale < 1
                  ? new ScaleTransform
                      (
                          contentScale,
                          contentScale
                      )
                  : null;
                return;
            }

            minimapScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            minimapScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            layoutTransformHost.LayoutTransform = null;
        }

        /// <summary>
        /// Sets the overlay border width from the root grid width: a cap of 380, 360 or 340 by the
        /// breakpoints 1400 and 980, limited by the grid width minus 24 but never below 340. E.g.
        /// width 1000 gives cap 360 and 976 remaining, so 360; width 300 gives cap 340 and max(340,
        /// 276) = 340, so 340. Before the grid has a valid width it falls back to 360.
        /// </summary>
        void FitPanelWidth()
        {
            var viewportWidth = RootGrid.Bounds.Width;
            if (!IsValidDimension(viewportWidth))
            {
                OverlayBorder.Width = 360;
                return;
            }

            var compactMaximumWidth = viewportWidth >= 1400 ? 380d : viewportWidth >= 980 ? 360d : 340d;
            var remainingWidth = System.Math.Max
            (
                340d,
                viewportWidth - 24
            );

            OverlayBorder.Width = System.Math.Min(compactMaximumWidth, remainingWidth);
        }

        /// <summary>
        /// Target size for the hosted content: null when the content is not a control, the cached
        /// measuredSize when there is one, otherwise on desktop a size read from the control's own
        /// properties. On mobile with nothing cached it is null, which sends ApplyLayout down its
        /// unscaled branches.
        /// </summary>
        Size? ResolveTargetSize()
        {
            if (contentHost.Content is not Control content)
            {
                return null;
            }

            if (measuredSize is Size size)
            {
                return size;
            }

            if (!IsMobileEnvironment())
            {
                return MeasureControlSize(content);
            }

            return null;
        }

        /// <summary>
        /// Each axis takes the first positive finite value among the explicit size, the arranged
        /// bounds, the desired size and the minimum size; e.g. Width NaN, Bounds width 0 and
        /// DesiredSize width 320 give 320. If either axis has no such value the result is null.
        /// </summary>
        static Size? MeasureControlSize(Control control)
        {
            var width = FirstValidValue(control.Width, control.Bounds.Width, control.DesiredSize.Width, control.MinWidth);
            var height = FirstValidValue(control.Height, control.Bounds.Height, control.DesiredSize.Height, control.MinHeight);
            if (!IsValidDimension(width) || !IsValidDimension(height))
            {
                return null;
            }

            return new Size(width, height);
        }

        /// <summary>
        /// Uses the minimap grid's arranged height, or its desired height before it has been
        /// arranged; 52 is the fallback when neither is positive and finite.
        /// </summary>
        double GetHeaderHeight()
        {
            var height = minimapGrid.Bounds.Height > 0 ? minimapGrid.Bounds.Height : minimapGrid.DesiredSize.Height;
            if (!IsValidDimension(height))
            {
                return 52;
            }

            return height;
        }

        /// <summary>
        /// Returns NaN when no candidate passes, so callers reject the result again through
        /// IsValidDimension.
        /// </summary>
        static double FirstValidValue(params double[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (IsValidDimension(candidate))
                {
                    return candidate;
                }
            }

            return double.NaN;
        }

        /// <summary>
        /// Valid means finite and strictly positive; zero, negatives, NaN and both infinities fail.
        /// </summary>
        static bool IsValidDimension(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

        /// <summary>
        /// Walks the visual subtree of root, root included, and hooks four kinds of control: data
        /// grids for cell edit events, items controls for new containers, tab controls for
        /// selection changes and text boxes for focus and pointer presses. Each hook removes its
        /// handlers before adding them, so hooking the same subtree again does not subscribe twice.
        /// Only controls already in the visual tree are found, which is why containers and tab
        /// content are hooked again later.
        /// </summary>
        void HookEditableDescendants(Control root)
        {
            var dataGrids = root
                .GetVisualDescendants()
                .OfType<DataGrid>();
            // GetVisualDescendants leaves out root itself, so a root of the matching type is put
            // first by hand; the same pattern repeats for each control type.
            if (root is DataGrid rootDataGrid)
            {
                dataGrids = dataGrids.Prepend(rootDataGrid);
            }

            foreach (var dataGrid in dataGrids)
            {
                HookDataGrid(dataGrid);
            }

            // Each control type gets its own lazy descendant walk, run when the loop below
            // iterates it.
            var itemsControls = root
                .GetVisualDescendants()
                .OfType<ItemsControl>();
            if (root is ItemsControl rootItemsControl)
            {
                itemsControls = itemsControls.Prepend(rootItemsControl);
            }

            foreach (var itemsControl in itemsControls)
            {
                HookContainerPrepared(itemsControl);
            }

            var tabControls = root
                .GetVisualDescendants()
                .OfType<TabControl>();
            if (root is TabControl rootTabControl)
            {
                tabControls = tabControls.Prepend(rootTabControl);
            }

            foreach (var tabControl in tabControls)
            {
                HookTabSelection(tabControl);
            }

            var textBoxes = root
                .GetVisualDescendants()
                .OfType<TextBox>();
            if (root is TextBox rootTextBox)
            {
                textBoxes = textBoxes.Prepend(rootTextBox);
            }

            foreach (var textBox in textBoxes)
            {
                HookTextBoxFocus(textBox);
            }
        }

        /// <summary>
        /// On mobile the system input method is switched off for the box so that only the app
        /// keypad serves it. The pointer handler is added for the tunnel phase with
        /// handledEventsToo set, so it runs before the box's own handling and even when the press
        /// is already marked handled.
        /// </summary>
        void HookTextBoxFocus(TextBox textBox)
        {
            if (IsMobileEnvironment())
            {
                InputMethod.SetIsInputMethodEnabled(textBox, false);
            }

            // Removing first keeps the hook from stacking; removing a handler that was never added
            // has no effect.
            textBox.GotFocus -= OnTextBoxGotFocus;
            textBox.LostFocus -= OnInputLostFocus;
            textBox.RemoveHandler(InputElement.PointerPressedEvent, OnTextBoxPointerPressed);
            textBox.GotFocus += OnTextBoxGotFocus;
            textBox.LostFocus += OnInputLostFocus;
            textBox.AddHandler
              (
                  InputElement.PointerPressedEvent,
                  OnTextBoxPointerPressed,
                  RoutingStrategies.Tunnel,
                  true
              );
        }

        /// <summary>
        /// Defers hooking and focusing until background priority, after pending layout, so the
        /// control's template children exist by then; the state object carries the control and this
        /// view into the posted callback.
        /// </summary>
        void QueueControlRefresh(Control control)
        {
            var refreshState = new ControlRefreshState();
            refreshState.Root = control;
            refreshState.Owner = this;
            Dispatcher
                .UIThread
                .Post
                (
                    refreshState.FocusFirstTextBox,
                    DispatcherPriority.Background
                );
        }

        /// <summary>
        /// When the input that owns the keypad lies inside control, the keypad loses its target and
        /// hides, and the toggle is refreshed. ReleaseOverlayIfUnused is posted at background
        /// priority in every case, so it runs after any focus change still in progress.
        /// </summary>
        void ReleaseKeypadTarget(Control control)
        {
            if (activeInput != null && IsDescendantOf((Control)activeInput, control))
            {
                activeInput = null;
                virtualKeypad.ReleaseTarget(null);
                virtualKeypad.Hide();
                UpdateKeypadToggle();
            }

            Dispatcher
                .UIThread
                .Post
                (
                    ReleaseOverlayIfUnused,
                    DispatcherPriority.Background
                );
        }

        /// <summary>
        /// Each items control is subscribed once; the handler defers hooking until the new
        /// container has been built.
        /// </summary>
        void HookContainerPrepared(ItemsControl itemsControl)
        {
            itemsControl.ContainerPrepared -= OnContainerPrepared;
            itemsControl.ContainerPrepared += OnContainerPrepared;
        }

        /// <summary>
        /// The hook is posted because a freshly prepared container may not have its template
        /// children yet.
        /// </summary>
        void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
        {
            var preparedState = new ContainerPreparedState();
            preparedState.Owner = this;
            preparedState.Target = e.Container;
            Dispatcher
                .UIThread
                .Post
                (
                    preparedState.HookEditableDescendants,
                    DispatcherPriority.Background
                );
        }

        void HookTabSelection(TabControl tabControl)
        {
            tabControl.SelectionChanged -= OnTabSelectionChanged;
            tabControl.SelectionChanged += OnTabSelectionChanged;
        }

        /// <summary>
        /// Switching tabs brings new content into view, so hooking is posted to run after the
        /// selected page is in the visual tree; senders that are not controls are ignored.
        /// </summary>
        void OnTabSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var refocusRequest = new ControlRefocusRequest();
            refocusRequest.Owner = this;
            refocusRequest.Target = sender as Control;
            if (refocusRequest.Target == null)
            {
                return;
            }

            Dispatcher
                .UIThread
                .Post
                (
                    refocusRequest.HookEditableDescendants,
                    DispatcherPriority.Background
                );
        }

        /// <summary>
        /// Subscribes the grid's whole edit lifecycle: edit start, editor prepared, edit ended,
        /// focus lost and detach. As with text boxes, handlers are removed first so repeated
        /// hooking is harmless.
        /// </summary>
        void HookDataGrid(DataGrid dataGrid)
        {
            dataGrid.BeginningEdit -= OnBeginningEdit;
            dataGrid.PreparingCellForEdit -= OnPreparingCellForEdit;
            dataGrid.CellEditEnded -= OnCellEditEnded;
            dataGrid.LostFocus -= OnGridLostFocus;
            dataGrid.DetachedFromVisualTree -= OnGridDetached;
            dataGrid.BeginningEdit += OnBeginningEdit;
            dataGrid.PreparingCellForEdit += OnPreparingCellForEdit;
            dataGrid.CellEditEnded += OnCellEditEnded;
            dataGrid.LostFocus += OnGridLostFocus;
            dataGrid.DetachedFromVisualTree += OnGridDetached;
        }

        /// <summary>
        /// For an enabled, writable grid and a supported column, the grid is recorded as the one
        /// being edited and activeOverlay is cleared, since no editing element exists yet; the
        /// keypad then attaches to the grid itself until PreparingCellForEdit moves it to the
        /// editor.
        /// </summary>
        void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid == null || !CanEditColumn(grid, e.Column))
            {
                return;
            }

            propertyGrid = grid;
            activeOverlay = null;
            global::CloudSync2.AppLogger.WriteLog(global::Localization.StringTable.aqq());
            ShowKeypadFor(grid, global::Localization.StringTable.aqR());
        }

        /// <summary>
        /// Once the cell editor exists, its text boxes are hooked, the grid and editor are recorded
        /// as the active edit, the first usable text box is focused and the keypad attaches to that
        /// box or to an editable combo box. A background-priority check then focuses the text box
        /// again if focus did not stay inside the editor after layout.
        /// </summary>
        void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            var focusHandler = new DataGridFocusHandler();
            focusHandler.Owner = this;
            focusHandler.Grid = sender as DataGrid;
            if (focusHandler.Grid == null || !CanEditColumn(focusHandler.Grid, e.Column))
            {
                return;
            }

            focusHandler.Target = e.EditingElement;
            HookEditableDescendants(focusHandler.Target);

            propertyGrid = focusHandler.Grid;
            activeOverlay = focusHandler.Target;
            // When FindEditor finds only a combo box, textBox is null and no focus is set, but the
            // keypad still attaches to the combo box.
            if (FindEditor(focusHandler.Target, out TextBox? textBox, out Control editor))
            {
                if (textBox != null)
                {
                    FocusTextBox(textBox);
                }

                ShowKeypadFor(editor, global::Localization.StringTable.aqR());
            }

            Dispatcher
                .UIThread
                .Post
                (
                    focusHandler.HandleFocusChange,
                    DispatcherPriority.Background
                );
        }

        /// <summary>
        /// Ends the edit and hides the keypad; EndGridEdit ignores any grid other than the one
        /// recorded in propertyGrid.
        /// </summary>
        void OnCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid == null)
            {
                return;
            }

            global::CloudSync2.AppLogger.WriteLog(global::Localization.StringTable.aqr());
            EndGridEdit(grid, refreshLayout: true);
        }

        /// <summary>
        /// LostFocus also fires when focus moves between a cell and its editor, so the check is
        /// posted and made after focus has settled; the guard releases the edit only when focus
        /// ended up outside the grid.
        /// </summary>
        void OnGridLostFocus(object? sender, RoutedEventArgs e)
        {
            var focusGuard = new DataGridFocusGuard();
            focusGuard.Owner = this;
            focusGuard.Grid = sender as DataGrid;
            if (focusGuard.Grid == null)
            {
                return;
            }

            Dispatcher
                .UIThread
                .Post
                (
                    focusGuard.GuardFocus,
                    DispatcherPriority.Background
                );
        }

        /// <summary>
        /// A grid leaving the visual tree ends its edit and hides the keypad, so a detached editor
        /// does not stay the keypad target.
        /// </summary>
        void OnGridDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            var grid = sender as DataGrid;
            if (grid != null)
            {
                EndGridEdit(grid, refreshLayout: true);
            }
        }

        /// <summary>
        /// False for a disabled or read-only grid, a null column or a checkbox column; any other
        /// column goes to the type check. Checkbox columns are ruled out first because
        /// DataGridCheckBoxColumn derives from DataGridBoundColumn and would otherwise pass.
        /// </summary>
        bool CanEditColumn(DataGrid grid, DataGridColumn? column)
        {
            if (!grid.IsEnabled ||
                grid.IsReadOnly ||
                column == null ||
                column is DataGridCheckBoxColumn)
            {
                return false;
            }

            return IsSupportedColumn(column);
        }

        /// <summary>
        /// Text columns, template columns and any other bound column count as supported.
        /// </summary>
        static bool IsSupportedColumn(DataGridColumn column) => column is DataGridTextColumn || column is DataGridTemplateColumn || column is DataGridBoundColumn;

        /// <summary>
        /// Search order: control itself as an editable text box, then the first editable text box
        /// below it, then control itself as an editable combo box, then the first editable combo
        /// box below it. editor starts as control and is returned unchanged in the third case;
        /// textBox is set only when a text box is found. The docked and floating command boxes are
        /// excluded, since they count as keypad targets and are handled apart.
        /// </summary>
        bool FindEditor(Control control, out TextBox? textBox, out Control editor)
        {
            textBox = null;
            editor = control;

            if (control is TextBox directTextBox &&
                global::Alignment.TextBoxHelper.IsEditableExcept
                (
                    directTextBox,
                    new TextBox[] { DockedCommandBox, FloatingCommandBox }
                ))
            {
                textBox = directTextBox;
                editor = directTextBox;
                return true;
            }

            var descendantTextBox = control.GetVisualDescendants()
                .OfType<TextBox>()
                .FirstOrDefault(IsEditableNonCommandTextBox);

            if (descendantTextBox != null)
            {
                textBox = descendantTextBox;
                editor = descendantTextBox;

                return true;
            }

            if (IsComboBoxEditable(control))
            {
                return true;
            }

            var comboBox = control.GetVisualDescendants()
                .OfType<ComboBox>()
                .FirstOrDefault(IsComboBoxEditable);

            if (comboBox != null)
            {
                editor = comboBox;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Disabled combo boxes and controls that are not combo boxes are rejected first. The flag
        /// is a bool property read by reflection under the name from the string table, so a type
        /// without that property, or where it is not a bool, counts as not editable.
        /// </summary>
        static bool IsComboBoxEditable(Control control)
        {
            if (control is not ComboBox comboBox || !comboBox.IsEnabled)
            {
                return false;
            }

            var property = comboBox
                .GetType()
                .GetProperty(global::Localization.StringTable.aqS())?
                .GetValue(comboBox);

            return property is bool isEditable && isEditable;
        }

        /// <summary>
        /// Nothing happens while the keypad mode is off, or when control is already the target of
        /// the visible keypad. Otherwise the keypad attaches to control and the toggle updates; a
        /// log entry ending with source is written only when this call turned the keypad from
        /// hidden to visible.
        /// </summary>
        void ShowKeypadFor(Control control, string source)
        {
            if (virtualKeypad.Mode == VirtualKeypadMode.Off)
            {
                return;
            }

            if ((object?)virtualKeypad.ActiveInputTarget == control && virtualKeypad.IsVisible)
            {
                return;
            }

            var wasVisible = virtualKeypad.IsVisible;
            virtualKeypad.Attach(control);
            UpdateKeypadToggle();

            if (!wasVisible && virtualKeypad.IsVisible)
            {
                global::CloudSync2.AppLogger.WriteLog(global::Localization.StringTable.aqs() + source);
            }
        }

        /// <summary>
        /// Acts only for the grid recorded in propertyGrid. It releases the keypad from the
        /// recorded editor, or from the grid when no editor was recorded, clears activeInput if
        /// that input lies inside the grid, and clears both edit fields. refreshLayout true also
        /// hides the keypad; the focus guard passes false, leaving it visible for wherever focus
        /// went.
        /// </summary>
        void EndGridEdit(DataGrid grid, bool refreshLayout)
        {
            if ((object?)propertyGrid != grid)
            {
                return;
            }

            IInputElement? editingElement = activeOverlay;
            if (editingElement != null)
            {
                virtualKeypad.ReleaseTarget(editingElement);
            }
            else
            {
                virtualKeypad.ReleaseTarget(grid);
            }

            if (activeInput != null && IsDescendantOf((Control)activeInput, grid))
            {
                activeInput = null;
            }

            propertyGrid = null;
            activeOverlay = null;

            if (refreshLayout)
            {
                virtualKeypad.Hide();
            }

            UpdateKeypadToggle();
        }

        /// <summary>
        /// Command boxes only show the keypad. While isActivating is set, that focus came from
        /// activation: the flag is cleared and the keypad stays hidden unless raw input is awaited.
        /// Any other box that is enabled, writable, passes the editability check and is visible is
        /// recorded through FocusTextBox and becomes the keypad target.
        /// </summary>
        void OnTextBoxGotFocus(object? sender, GotFocusEventArgs e)
        {
            // Scheduled before any check, so on mobile the system keyboard is suppressed even for
            // boxes skipped below.
            ScheduleKeypadHide();
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            if (IsKeypadTarget(textBox))
            {
                if (isActivating)
                {
                    isActivating = false;
                    if (!IsAwaitingRawInput())
                    {
                        return;
                    }
                }

                virtualKeypad.Show();
                UpdateKeypadToggle();
                return;
            }

            if (!textBox.IsReadOnly && textBox.IsEnabled && global::Alignment.TextBoxHelper.IsEditableExcept
                (
                    textBox,
                    new TextBox[] { DockedCommandBox, FloatingCommandBox }
                ) && IsInteractiveVisible(textBox))
            {
                FocusTextBox(textBox);
                virtualKeypad.Attach((Control)textBox);
                UpdateKeypadToggle();
            }
        }

        void OnInputLostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is IInputElement element)
            {
                virtualKeypad.ReleaseTarget(element);
            }

            Dispatcher
              .UIThread
              .Post(HandleEscapeKey, DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs in the tunnel phase, before the box handles the press; read-only or disabled boxes
        /// are ignored. A command box clears isActivating and shows the keypad at once, while any
        /// other eligible box becomes activeInput and the keypad target without being focused here,
        /// so focus follows from the normal press handling.
        /// </summary>
        void OnTextBoxPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null || textBox.IsReadOnly || !textBox.IsEnabled)
            {
                return;
            }

            ScheduleKeypadHide();
            if (IsKeypadTarget(textBox))
            {
                isActivating = false;
                virtualKeypad.Show();
                UpdateKeypadToggle();
                return;
            }

            if (global::Alignment.TextBoxHelper.IsEditableExcept
                (
                    textBox,
                    new TextBox[] { DockedCommandBox, FloatingCommandBox }
                ) && IsInteractiveVisible(textBox))
            {
                activeInput = textBox;
                virtualKeypad.Attach((Control)textBox);
                UpdateKeypadToggle();
            }
        }

        /// <summary>
        /// Hands text box senders to ActivateEditor; any other sender is ignored.
        /// </summary>
        void OnTextBoxPointerPressedFallback(object? sender, PointerPressedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                ActivateEditor(textBox);
            }
        }

        /// <summary>
        /// Focuses the box, moves the caret to the end and attaches the keypad, with no check of
        /// editability or visibility.
        /// </summary>
        void OnPointerPressedFocusTextBox(object? sender, PointerPressedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            FocusTextBox(textBox);
            virtualKeypad.Attach((Control)textBox);
            UpdateKeypadToggle();
        }

        /// <summary>
        /// Records the box as activeInput and keypad target, focuses it, then puts the caret after
        /// the last character: null text gives 0, and text of length 3 gives 3.
        /// </summary>
        void FocusTextBox(TextBox textBox)
        {
            activeInput = textBox;
            virtualKeypad.Attach((Control)textBox);
            textBox.Focus(NavigationMethod.Unspecified);

            textBox.CaretIndex = textBox.Text?.Length ?? 0;
        }

        /// <summary>
        /// True for a command box, or for any other box that passes the editability check and is
        /// visible; &amp;&amp; binds tighter than ||, so the visibility test applies only to the
        /// second case.
        /// </summary>
        bool RequiresKeypad(TextBox textBox) => IsKeypadTarget(textBox) ||
            global::Alignment.TextBoxHelper.IsEditableExcept
            (
                textBox,
                new TextBox[] { DockedCommandBox, FloatingCommandBox }
            ) && IsInteractiveVisible(textBox);

        /// <summary>
        /// Reference comparison against the two command boxes, docked and floating.
        /// </summary>
        bool IsKeypadTarget(TextBox textBox) => (object)textBox == DockedCommandBox ||
            (object)textBox == FloatingCommandBox;

        void ScheduleKeypadHide()
        {
            // Off mobile the system keyboard is left alone.
            if (!IsMobileEnvironment())
            {
                return;
            }

            // While the app's own keypad serves text input on mobile, the system keyboard is
            // turned off for the focused box once focus has settled.
            Dispatcher
                .UIThread
                .Post(() =>
                {
                    // Evaluated when the post runs, not when it is scheduled, so it uses whatever
                    // activeInput focus handling has set by then; nothing happens while the keypad
                    // mode is off.
                    if (virtualKeypad.Mode != VirtualKeypadMode.Off && activeInput is InputElement input)
                    {
                        InputMethod.SetIsInputMethodEnabled(input, false);
                    }
                }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Makes heightTextBox2 the active input and keypad target without moving keyboard focus;
        /// on mobile the system keyboard suppression is scheduled as well.
        /// </summary>
        void FocusDefaultTarget()
        {
            activeInput = heightTextBox2;
            virtualKeypad.Attach((Control)heightTextBox2);
            UpdateKeypadToggle();

            if (!IsMobileEnvironment())
            {
                return;
            }

            ScheduleKeypadHide();
        }

        /// <summary>
        /// Starts a panel drag on a left press: it remembers the pointer position relative to this
        /// view and the panel's canvas position, then captures the pointer to the minimap grid so
        /// moves and the release keep arriving if the pointer leaves it.
        /// </summary>
        void OnCanvasPointerPressed2(object? sender, PointerPressedEventArgs e)
        {
            var properties = e.GetCurrentPoint(minimapGrid).Properties;

            if (!properties.IsLeftButtonPressed)
            {
                return;
            }

            // isOverlayDragging marks a drag in progress; the move and
            // release handlers ignore events unless it is set.
            isOverlayDragging = true;
            dragAnchor = e.GetPosition(this);
            dragOffsetX = Canvas.GetLeft(minimapBorder);
            dragOffsetY = Canvas.GetTop(minimapBorder);
            e.Pointer.Capture(minimapGrid);
            e.Handled = true;
        }

        void OnCanvasPointerMoved2(object? sender, PointerEventArgs e)
        {
            if (!isOverlayDragging)
            {
                return;
            }

            // The new position is the start position plus the pointer's travel since the press;
            // e.g. a start of 100,50 and travel of +30,-10 requests 130,40, which MoveOverlay then
            // clamps.
            Vector delta = e.GetPosition(this) - dragAnchor;

            MoveOverlay(
                    dragOffsetX + delta.X,
                    dragOffsetY + delta.Y
                );
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag, lets RepositionOverlay settle the final position, then releases the
        /// pointer capture.
        /// </summary>
        void OnCanvasPointerReleased2(object? sender, PointerReleasedEventArgs e)
        {
            if (!isOverlayDragging)
            {
                return;
            }

            isOverlayDragging = false;

            RepositionOverlay();
            e.Pointer.Capture(null);

            e.Handled = true;
        }

        /// <summary>
        /// Runs the pending refresh action when one is set, and marks the event handled so it goes
        /// no further.
        /// </summary>
        void OnActionRequested(object? sender, RoutedEventArgs e)
        {
            pendingRefreshAction?.Invoke();
            e.Handled = true;
        }

        /// <summary>
        /// Refreshes the layout first, so centerMargin and the panel's size limits match the
        /// current canvas. The requested top-left point, the canvas size, the panel size and
        /// centerMargin then go to anchorLayout.ClampToBounds, and the panel is placed at the point
        /// it returns.
        /// </summary>
        void MoveOverlay(double x, double y)
        {
            ApplyLayout(deferVirtualKeypadResolution: false);
            Point position = anchorLayout
                .ClampToBounds
                (
                    new Point(x, y),

                    new Size(SurfaceCanvas.Bounds.Width, SurfaceCanvas.Bounds.Height),

                    new Size(GetOverlayWidth(), GetOverlayHeight()),

                    centerMargin
                );

            Canvas.SetLeft(minimapBorder, position.X);
            Canvas.SetTop(minimapBorder, position.Y);
        }

        /// <summary>
        /// Uses the arranged width once laid out; before that the set Width, else MaxWidth, so
        /// clamping has a size even before the first arrange.
        /// </summary>
        double GetOverlayWidth()
        {
            if (minimapBorder.Bounds.Width > 0)
            {
                return minimapBorder.Bounds.Width;
            }

            return minimapBorder.Width > 0
                ? minimapBorder.Width
                : minimapBorder.MaxWidth;
        }

        /// <summary>
        /// Same fallback order as the width: arranged height, then set Height, then MaxHeight.
        /// </summary>
        double GetOverlayHeight()
        {
            if (minimapBorder.Bounds.Height > 0)
            {
                return minimapBorder.Bounds.Height;
            }

            return minimapBorder.Height > 0
                ? minimapBorder.Height
                : minimapBorder.MaxHeight;
        }

        /// <summary>
        /// A panel opened in the picker host: its text boxes get the keypad hooks and the first
        /// editable one takes focus.
        /// </summary>
        private sealed class ControlRefreshState
        {
            /// <summary>
            /// Both fields are set right after construction, before the callback is posted.
            /// </summary>
            public Control Root = null!;
            public MainView Owner = null!;

            /// <summary>
            /// Hooks the subtree first, then focuses the first descendant text box that is enabled,
            /// writable and effectively visible; root itself is not a candidate, and a subtree with
            /// none leaves focus unchanged.
            /// </summary>
            internal void FocusFirstTextBox()
            {
                Owner.HookEditableDescendants(Root);
                var textBox = Root.GetVisualDescendants()
                    .OfType<TextBox>()
                    .FirstOrDefault(box => box.IsEnabled && !box.IsReadOnly && box.IsEffectivelyVisible);
                if (textBox != null)
                {
                    Owner.FocusTextBox(textBox);
                }
            }
        }

        /// <summary>
        /// A container made by an items control, once it is in the visual tree: its text boxes
        /// get the keypad hooks.
        /// </summary>
        private sealed class ContainerPreparedState
        {
            public MainView Owner = null!;
            public Control Target = null!;

            internal void HookEditableDescendants() => Owner.HookEditableDescendants(Target);
        }

        /// <summary>
        /// A newly selected tab: the content it shows gets the keypad hooks.
        /// </summary>
        private sealed class ControlRefocusRequest
        {
            public MainView Owner = null!;
            public Control? Target;

            /// <summary>
            /// Target is checked again here because the field is nullable, though
            /// OnTabSelectionChanged posts only with a control.
            /// </summary>
            internal void HookEditableDescendants()
            {
                if (Target != null)
                {
                    Owner.HookEditableDescendants(Target);
                }
            }
        }

        /// <summary>
        /// A cell editor, once laid out: its text box takes focus unless focus is already inside
        /// the editor.
        /// </summary>
        private sealed class DataGridFocusHandler
        {
            public MainView Owner = null!;
            public DataGrid? Grid;
            public Control Target = null!;

            /// <summary>
            /// Grid is not read here. An editor that holds only a combo box gives a null textBox,
            /// so focus is left where it is.
            /// </summary>
            internal void HandleFocusChange()
            {
                // Focus is read through the editor's top level; a detached editor has none, so
                // focused is null and the text box is focused anyway.
                var focused = TopLevel.GetTopLevel(Target)?.FocusManager?.GetFocusedElement() as Control;
                if (focused != null && (focused == Target || IsDescendantOf(focused, Target)))
                {
                    return;
                }

                if (Owner.FindEditor(Target, out TextBox? textBox, out _) && textBox != null)
                {
                    Owner.FocusTextBox(textBox);
                }
            }
        }

        /// <summary>
        /// A grid that lost focus: when focus has left the grid for good, its edit state and keypad
        /// target are released.
        /// </summary>
        private sealed class DataGridFocusGuard
        {
            public MainView Owner = null!;
            public DataGrid? Grid;

            /// <summary>
            /// Focus on the grid or under it means it only moved inside the grid, e.g. from a cell
            /// to its editor, and the edit is kept. Otherwise EndGridEdit runs without hiding the
            /// keypad, and it ignores this grid unless it is the one being edited.
            /// </summary>
            internal void GuardFocus()
            {
                if (Grid == null)
                {
                    return;
                }

                // With no top level or no focused element, focused is null and the edit is ended.
                var focused = TopLevel.GetTopLevel(Grid)?.FocusManager?.GetFocusedElement() as Control;
                if (focused != null && (focused == Grid || IsDescendantOf(focused, Grid)))
                {
                    return;
                }

                Owner.EndGridEdit(Grid, refreshLayout: false);
            }
        }
    }
}
