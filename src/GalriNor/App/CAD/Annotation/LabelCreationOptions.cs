using GalriNor.App.CAD.Enums;

namespace GalriNor.App.CAD.Annotation;

/// <summary>
/// Describes presentation choices for generated label text.
/// </summary>
/// <param name="LayerName">Layer receiving the generated text.</param>
/// <param name="TextHeight">Main text height in drawing units.</param>
/// <param name="ColorName">Color name applied to the generated text.</param>
/// <param name="AttachmentPoint">Alignment point of the generated text.</param>
/// <param name="RotationDegrees">Rotation of the generated text in degrees.</param>
/// <param name="XDataRole">Application XDATA role name. Null attaches no XDATA.</param>
public sealed record LabelCreationOptions(
    string LayerName,
    float TextHeight,
    string ColorName = "ByLayer",
    TextAttachmentPoint AttachmentPoint = TextAttachmentPoint.MiddleCenter,
    float RotationDegrees = 0f,
    string? XDataRole = null);
