/*
 * Holds a list of entities with an SKRect bounds value; the record neither computes nor checks
 * that the bounds cover them.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Objects;

using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace ParcelImport;

public sealed record EntitySelection(
    IReadOnlyList<ScEntity> Entities, 
    SKRect Bounds);
