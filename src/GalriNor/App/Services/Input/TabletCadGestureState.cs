namespace GalriNor.App.Services.Input;

/// <summary>
/// CAD canvas gesture state for tablet/pen/mouse interaction sessions.
/// </summary>
public enum TabletCadGestureState
{
    Idle,
    PointerMoving,
    SnapPreview,
    TwoFingerPan,
    TwoFingerZoom,
    PointerDown,
    Cancelled,
    DraftPreview,
    Completed,
}
