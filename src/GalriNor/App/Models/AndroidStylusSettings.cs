/*
 * Mutable set of stylus preferences in which all four toggles start enabled, and Clone copies
 * every property into a new instance.
 */
namespace GalriNor.App.Models;

/// <summary>
/// Android スタイラス専用設定.
/// </summary>
public sealed class AndroidStylusSettings
{
    public bool HoverCursorEnabled { get; set; } = true;
    public bool ToolbarTooltipsEnabled { get; set; } = true;
    /// <summary>
    /// With no initializer, this starts at the enum's zero value, unlike Button2Action.
    /// </summary>
    public AndroidStylusButtonAction Button1Action { get; set; }
    public AndroidStylusButtonAction Button2Action { get; set; } = AndroidStylusButtonAction.EnterConfirm;
    public bool PalmRejectionEnabled { get; set; } = true;
    /// <summary>
    /// This also starts at the enum's zero value.
    /// </summary>
    public AndroidStylusEraserAction EraserEndAction { get; set; }
    public bool PreHighlightEnabled { get; set; } = true;

    /// <summary>
    /// Every property is a bool or an enum, so the copy shares nothing mutable with the original.
    /// </summary>
    public AndroidStylusSettings Clone()
        => new()
        {
            HoverCursorEnabled = HoverCursorEnabled,
            ToolbarTooltipsEnabled = ToolbarTooltipsEnabled,
            Button1Action = Button1Action,
            Button2Action = Button2Action,
            PalmRejectionEnabled = PalmRejectionEnabled,
            EraserEndAction = EraserEndAction,
            PreHighlightEnabled = PreHighlightEnabled,
        };
}
