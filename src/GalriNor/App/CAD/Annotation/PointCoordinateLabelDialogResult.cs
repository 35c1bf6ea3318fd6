/*
 * Pairs the action chosen in the dialog with the label options as one immutable result.
 */
using System;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.XData;
using CSMath;
using Collections;

namespace GalriNor.App.CAD.Annotation
{
    /// <summary>
    /// As a record, two results are equal when both Action and Options are equal.
    /// </summary>
    public sealed record PointCoordinateLabelDialogResult(
        DialogResultKind Action,
        PointCoordinateLabelOptions Options);
}
