/*
 * Immutable record holding the 3D point grid dialog's choices: action, TIN name, X and Y spacing,
 * elevation label style, height and precision, offsets and rotation in degrees.
 */
using System;

namespace GalriNor.App.Models.Survey;

public sealed record Create3DPointGridDialogResult(
    Create3DPointGridDialogAction Action,
    string TinName,
    double SpacingX,
    double SpacingY,
    bool AddElevationLabel,
    string TextStyle,
    double TextHeight,
    int LabelPrecision,
    double OffsetX,
    double OffsetY,
    double RotationDegrees);
