/*
 * Mutable touch-gesture settings for pinch zoom, the deep zoom limit and two-finger pan, with both
 * sensitivities defaulting to 1.00. Clone returns a separate instance, so edits to the copy leave
 * the source unchanged.
 */
namespace GalriNor.App.Models;

public sealed class TabletInteractionSettings
{
    public double PinchZoomSensitivity { get; set; } = 1.00;

    public double DeepZoomLimit { get; set; } = 0.0000001;

    public double TwoFingerPanSensitivity { get; set; } = 1.00;

    public TabletInteractionSettings Clone()
    {
        return new TabletInteractionSettings
        {
            PinchZoomSensitivity = PinchZoomSensitivity,
            DeepZoomLimit = DeepZoomLimit,
            TwoFingerPanSensitivity = TwoFingerPanSensitivity
        };
    }
}
