/*
 * Describes the surfaces offered for a 3D TIN view, and the action and request a dialog returns.
 */
namespace GalriNor.App.Models.Survey;

public sealed record ViewTin3dSurfaceOption(
    string Id,
    string Label);

public sealed record ViewTin3dRequest
{
    /// <summary>
    /// Text properties start empty instead of null, so an unset request reads as blank.
    /// </summary>
    public string SelectedTinId { get; init; } = string.Empty;
    public string SelectedTinLabel { get; init; } = string.Empty;
    public bool DrapeEmbedded { get; init; }
    public bool DrapeCustom { get; init; }
    public string CustomImagePath { get; init; } = string.Empty;
    public decimal Exaggeration { get; init; } = 1.00m;
}

public sealed record ViewTin3dDialogResult(
    ViewTin3dDialogAction Action,
    ViewTin3dRequest Request);
