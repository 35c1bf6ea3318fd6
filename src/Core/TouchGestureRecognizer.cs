/*
 * Turns raw touch contacts into CAD canvas navigation. PointerDown records each touch id with its
 * arrival order. PointerMove updates a position and, once two contacts are down, uses the midpoint
 * and spacing of the paired fingers to pan and pinch-zoom a ViewTransform in place. PointerUp
 * drops contacts, then re-baselines or resets the pair. Pen and mouse pointers are ignored by the
 * public entry points, and State plus SuppressSinglePointerCompletion tell single-pointer command
 * handling when to stand aside.
 */
using Avalonia;
using Avalonia.Input;
using CadImport;
using SkiaSharp;
using GalriNor.App.Models;
using GalriNor.App.Services.Input;

namespace Core;

/// <summary>
/// Tracks touch pointer ids, applies two-finger pan and pinch zoom to the view and exposes the
/// current CAD gesture state.
/// </summary>
public sealed class TouchGestureRecognizer
{
    /// <summary>
    /// Thresholds are in the units of the pointer positions; pan arms once the pair midpoint moves
    /// 3 from the baseline.
    /// </summary>
    internal const double TwoFingerPanMinimumTravel = 3d;
    /// <summary>
    /// Zoom arms once the spacing differs from the baseline by at least 1.5 percent, e.g. 100 to
    /// 101.5 or 98.5.
    /// </summary>
    internal const double TwoFingerZoomMinimumDistanceRatioDelta = 0.015d;
    /// <summary>
    /// Spacings at or below this are skipped for both arming and zoom steps, so near-touching
    /// fingers cannot yield huge ratios.
    /// </summary>
    internal const double TwoFingerZoomMinimumDistance = 8d;
    /// <summary>
    /// Each update's zoom factor is clamped to between half and double the current scale.
    /// </summary>
    internal const double TwoFingerZoomMaximumStepPerUpdate = 2d;
    internal const double TwoFingerZoomMinimumStepPerUpdate = 0.5d;

    /// <summary>
    /// Keyed by pointer id; TouchPoint is a mutable class, so moves update the stored entry in
    /// place.
    /// </summary>
    private readonly Dictionary<int, TouchPoint> _trackedPointers = new();
    /// <summary>
    /// Arrival order of tracked ids, used to pick the navigation pair; a re-added id keeps its
    /// original place.
    /// </summary>
    private readonly List<int> _pointerOrder = new();
    private TabletInteractionSettings _settings = new();
    /// <summary>
    /// Ids of the paired contacts; both feed the midpoint and spacing, so pan and zoom each use
    /// both.
    /// </summary>
    private int? _activePanPointerId;
    private int? _activeZoomPointerId;
    /// <summary>
    /// The previous values are the baseline from CaptureBaseline, used only for arming; the
    /// last-applied values advance on every processed move and measure each incremental step.
    /// </summary>
    private Point? _previousMidpoint;
    private Point? _lastAppliedMidpoint;
    private double? _previousDistance;
    private double? _lastAppliedDistance;
    /// <summary>
    /// Once armed, pan or zoom stays active until the next baseline capture or reset.
    /// </summary>
    private bool _panArmed;
    private bool _zoomArmed;

    public TabletCadGestureState State { get; private set; } = TabletCadGestureState.Idle;

    /// <summary>
    /// The touch interaction preferences used for pinch zoom and two-finger pan.
    /// </summary>
    public TabletInteractionSettings Settings { get => _settings; set => _settings = value; }

    public bool IsTwoFingerNavigationActive { get; private set; }

    /// <summary>
    /// True once a second touch contact joined the session, until all contacts are released.
    /// Single-pointer command input must then ignore the release of the remaining contacts.
    /// </summary>
    public bool SuppressSinglePointerCompletion { get; private set; }

    /// <summary>
    /// Cancelled is included so that a two-finger contact that produced no pan or zoom, or its
    /// leftover single contact, still blocks command input.
    /// </summary>
    public bool IsCommandInputBlocked =>
        State is TabletCadGestureState.TwoFingerPan or TabletCadGestureState.TwoFingerZoom or TabletCadGestureState.Cancelled;

    /// <summary>
    /// Number of currently tracked touch contacts. Pen and mouse contacts are not tracked.
    /// </summary>
    public int ActiveTouchCount => _trackedPointers.Count;

    public static bool IsTouch(IPointer pointer) => pointer.Type == PointerType.Touch;

    public static bool IsTouchOrPen(IPointer pointer) =>
        pointer.Type is PointerType.Touch or PointerType.Pen;

    public void PointerDown(IPointer pointer, Point position)
    {
        if (!IsTouch(pointer))
        {
            return;
        }

        AddPointer(pointer.Id, position);
    }

    internal void AddPointer(int pointerId, Point position)
    {
        // A repeated down for a known id overwrites its position without changing its arrival
        // order.
        _trackedPointers[pointerId] = new TouchPoint(position);
        if (!_pointerOrder.Contains(pointerId))
        {
            _pointerOrder.Add(pointerId);
        }

        // Any second contact cancels the running single-pointer gesture before any pan or zoom is
        // recognized.
        if (_trackedPointers.Count >= 2)
        {
            IsTwoFingerNavigationActive = true;
            SuppressSinglePointerCompletion = true;
            State = TabletCadGestureState.Cancelled;
            EnsureTrackedTouchPair();
            return;
        }

        // A lone contact only starts a session from Idle; other states are left as they were.
        if (State == TabletCadGestureState.Idle)
        {
            State = TabletCadGestureState.PointerDown;
        }
    }

    public void FinishGesture()
    {
        // FinishGesture and ArmGesture are both no-ops while a two-finger gesture blocks command
        // input.
        if (IsCommandInputBlocked)
        {
            return;
        }

        State = TabletCadGestureState.PointerMoving;
    }

    public void ArmGesture()
    {
        if (IsCommandInputBlocked)
        {
            return;
        }

        State = TabletCadGestureState.SnapPreview;
    }

    /// <summary>
    /// Updates the current multi-touch navigation gesture and applies it to the viewport.
    /// Returns false for non-touch or untracked pointers and while fewer than two contacts are down.
    /// </summary>
    public bool PointerMove(IPointer pointer, Point position, ViewTransform viewTransform, out GestureResult result)
    {
        result = default;
        if (!IsTouch(pointer))
        {
            return false;
        }

        return ProcessPointerMove(pointer.Id, position, viewTransform, out result);
    }

    internal bool ProcessPointerMove(int pointerId, Point position, ViewTransform viewTransform, out GestureResult result)
    {
        result = default;
        if (!_trackedPointers.TryGetValue(pointerId, out var tracked))
        {
            return false;
        }

        // The position is stored even when this move returns false, so a later pairing baselines
        // from current coordinates.
        tracked.Position = position;

        // EnsureTrackedTouchPair re-pairs and re-baselines here when a paired contact was lifted.
        if (_trackedPointers.Count < 2 || !EnsureTrackedTouchPair())
        {
            return false;
        }

        var first = _trackedPointers[_activePanPointerId!.Value];
        var second = _trackedPointers[_activeZoomPointerId!.Value];
        var currentMidpoint = CalculateMidpoint(first.Position, second.Position);
        var currentDistance = CalculateDistance(first.Position, second.Position);

        // The null fallbacks make a missing baseline yield zero delta and ratio 1 rather than a
        // jump.
        var incrementalMidpoint = _lastAppliedMidpoint ?? currentMidpoint;
        var incrementalDistance = _lastAppliedDistance ?? currentDistance;
        var previousMidpoint = _previousMidpoint ?? incrementalMidpoint;
        var previousDistance = _previousDistance ?? incrementalDistance;
        var incrementalDelta = new Vector(
            currentMidpoint.X - incrementalMidpoint.X,
            currentMidpoint.Y - incrementalMidpoint.Y);

        // Arming compares against the gesture baseline, so slow drift still accumulates to the
        // threshold; the applied delta is measured from the last update.
        if (!_panArmed && CalculateDistance(previousMidpoint, currentMidpoint) >= TwoFingerPanMinimumTravel)
        {
            _panArmed = true;
        }

        var didPan = _panArmed && (Math.Abs(incrementalDelta.X) > double.Epsilon || Math.Abs(incrementalDelta.Y) > double.Epsilon);

        var didZoom = false;
        var zoomScale = viewTransform.PreciseZoomScale;
        if (!_zoomArmed &&
            previousDistance > TwoFingerZoomMinimumDistance &&
            currentDistance > TwoFingerZoomMinimumDistance)
        {
            // The ratio against the baseline decides arming, e.g. spacing 100 to 103 gives 1.03,
            // past the 0.015 threshold.
            var distanceRatio = currentDistance / previousDistance;
            if (double.IsFinite(distanceRatio) &&
                Math.Abs(distanceRatio - 1.0) >= TwoFingerZoomMinimumDistanceRatioDelta)
            {
                _zoomArmed = true;
            }
        }

        if (_zoomArmed &&
            incrementalDistance > TwoFingerZoomMinimumDistance &&
            currentDistance > TwoFingerZoomMinimumDistance)
        {
            var distanceRatio = currentDistance / incrementalDistance;
            if (double.IsFinite(distanceRatio) && distanceRatio > 0)
            {
                // Sensitivity acts as an exponent: spacing 100 to 110 with sensitivity 2 gives
                // 1.1^2 = 1.21, then the 0.5 to 2 clamp applies.
                var sensitivity = Math.Clamp(Settings.PinchZoomSensitivity, 0.25, 4.0);
                var zoomFactor = Math.Pow(distanceRatio, sensitivity);
                zoomFactor = Math.Clamp(zoomFactor, TwoFingerZoomMinimumStepPerUpdate, TwoFingerZoomMaximumStepPerUpdate);

                // The scale cannot drop below the setting clamped into a range up to 1.0; didZoom
                // stays false when that floor absorbs the whole step.
                var maximumZoom = Math.Clamp(Settings.DeepZoomLimit, 1.0000000116860974e-7, 1.0);
                zoomScale = Math.Max(viewTransform.PreciseZoomScale * zoomFactor, maximumZoom);
                didZoom = Math.Abs(zoomScale - viewTransform.PreciseZoomScale) > double.Epsilon;
            }
        }

        var viewportChanged = didPan || didZoom;
        if (viewportChanged)
        {
            // When panning, the focus target is the old midpoint moved by the delta times pan
            // sensitivity; e.g. a delta of 10 with sensitivity 1.5 moves it 15.
            var panSensitivity = Math.Clamp(Settings.TwoFingerPanSensitivity, 0.25, 4.0);
            var focusPoint = didPan
                ? new Point(
                    incrementalMidpoint.X + (currentMidpoint.X - incrementalMidpoint.X) * panSensitivity,
                    incrementalMidpoint.Y + (currentMidpoint.Y - incrementalMidpoint.Y) * panSensitivity)
                : currentMidpoint;
            // The world point under the previous midpoint, or under the current one for a pure
            // zoom, is pinned to the focus point at the new scale.
            var focusWorld = viewTransform.ScreenToWorld(
                didPan ? incrementalMidpoint.X : currentMidpoint.X,
                didPan ? incrementalMidpoint.Y : currentMidpoint.Y);
            // Offsets are solved so that world point lands on the focus point; Y is added because
            // this formula maps world Y to screen Y with opposite sign.
            viewTransform.SetView(
                zoomScale,
                focusPoint.X - (focusWorld.PreciseX * zoomScale),
                focusPoint.Y + (focusWorld.PreciseY * zoomScale));
        }

        // Even with no viewport change, a two-contact move sets Cancelled and returns true, so
        // callers still treat it as navigation.
        IsTwoFingerNavigationActive = true;
        SuppressSinglePointerCompletion = true;
        State = didZoom
            ? TabletCadGestureState.TwoFingerZoom
            : didPan
                ? TabletCadGestureState.TwoFingerPan
                : TabletCadGestureState.Cancelled;

        // Advanced after every processed move, changed or not, so motion made before arming is
        // never applied later as one jump.
        _lastAppliedMidpoint = currentMidpoint;
        _lastAppliedDistance = currentDistance;

        result = new GestureResult(new SKPoint((float)currentMidpoint.X, (float)currentMidpoint.Y), viewportChanged, didPan, didZoom);
        return true;
    }

    /// <param name="pointer">Pointer reported by Avalonia.</param>
    /// <returns>
    /// <c>true</c> when the finished pointer was part of a tracked navigation pair or the
    /// session was already in two-finger mode; the caller must not run single-pointer release logic.
    /// </returns>
    public bool PointerUp(IPointer pointer)
    {
        // Non-touch pointers return false without touching tracked state.
        return IsTouch(pointer) && RemovePointer(pointer.Id);
    }

    internal bool RemovePointer(int pointerId)
    {
        // Captured before removal, so lifting one of two fingers still reports a two-finger
        // session.
        var wasTwoPointerSession = IsTwoFingerNavigationActive
            || SuppressSinglePointerCompletion
            || _trackedPointers.Count >= 2;
        _trackedPointers.Remove(pointerId);
        _pointerOrder.Remove(pointerId);
        // With one contact left, pairing is dropped. With two or more left, the baseline is
        // recaptured; if a paired contact was lifted, that recapture resets the pair, and the next
        // move picks two by arrival order.
        if (_trackedPointers.Count < 2)
        {
            IsTwoFingerNavigationActive = false;
            ResetTwoFingerState();
        }
        else if (wasTwoPointerSession)
        {
            CaptureBaseline();
        }

        // The leftover finger of a former pair stays Cancelled, so its release is still reported
        // as part of the session.
        if (_trackedPointers.Count == 0)
        {
            SuppressSinglePointerCompletion = false;
            State = TabletCadGestureState.Idle;
        }
        else if (wasTwoPointerSession)
        {
            State = TabletCadGestureState.Cancelled;
        }

        return wasTwoPointerSession;
    }

    public void ResetAll()
    {
        _trackedPointers.Clear();
        _pointerOrder.Clear();
        IsTwoFingerNavigationActive = false;
        SuppressSinglePointerCompletion = false;
        State = TabletCadGestureState.Idle;
        ResetTwoFingerState();
    }

    /// <summary>
    /// Pairs contacts by FIFO order. This intentionally chooses arrival order rather than
    /// spatial proximity so a third, widely separated palm or wrist contact cannot steal the
    /// navigation fingers.
    /// </summary>
    private bool EnsureTrackedTouchPair()
    {
        // An intact pair is kept as is, so moves never reset the baseline.
        if (_activePanPointerId is int panPointerId
            && _activeZoomPointerId is int zoomPointerId
            && _trackedPointers.ContainsKey(panPointerId)
            && _trackedPointers.ContainsKey(zoomPointerId))
        {
            return true;
        }

        // The filter skips stale ids; the first two arrivals become the pair and the baseline is
        // taken from their current positions.
        var selected = _pointerOrder
            .Where(_trackedPointers.ContainsKey)
            .Take(2)
            .ToArray();
        if (selected.Length < 2)
        {
            ResetTwoFingerState();
            return false;
        }

        _activePanPointerId = selected[0];
        _activeZoomPointerId = selected[1];
        CaptureBaseline();
        return true;
    }

    private void CaptureBaseline()
    {
        // Missing ids or contacts clear all pairing state rather than leave a half-valid baseline.
        if (_activePanPointerId is not int panPointerId
            || _activeZoomPointerId is not int zoomPointerId
            || !_trackedPointers.TryGetValue(panPointerId, out var first)
            || !_trackedPointers.TryGetValue(zoomPointerId, out var second))
        {
            ResetTwoFingerState();
            return;
        }

        var midpoint = CalculateMidpoint(first.Position, second.Position);
        var distance = CalculateDistance(first.Position, second.Position);

        _previousMidpoint = midpoint;
        _lastAppliedMidpoint = midpoint;
        _previousDistance = distance;
        _lastAppliedDistance = distance;
        // Arming restarts from the new baseline, so a re-paired gesture must pass the travel and
        // ratio thresholds again.
        _panArmed = false;
        _zoomArmed = false;
    }

    private void ResetTwoFingerState()
    {
        _activePanPointerId = null;
        _activeZoomPointerId = null;
        _previousMidpoint = null;
        _lastAppliedMidpoint = null;
        _previousDistance = null;
        _lastAppliedDistance = null;
        _panArmed = false;
        _zoomArmed = false;
    }

    private static Point CalculateMidpoint(Point first, Point second)
    {
        return new Point((first.X + second.X) / 2.0, (first.Y + second.Y) / 2.0);
    }

    private static double CalculateDistance(Point first, Point second)
    {
        var deltaX = second.X - first.X;
        var deltaY = second.Y - first.Y;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    private sealed class TouchPoint
    {
        public TouchPoint(Point position)
        {
            Position = position;
        }

        /// <summary>
        /// Settable so moves can update the shared instance held in the dictionary.
        /// </summary>
        public Point Position { get; set; }
    }
}
