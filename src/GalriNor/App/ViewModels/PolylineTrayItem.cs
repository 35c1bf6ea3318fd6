using GalriNor.App.CAD.Entities;

namespace GalriNor.App.ViewModels;

/// <summary>
/// Immutable rendering row for the contextual floating selection tray.
/// One row per selected polyline, labelled with its <see cref="Number"/>.
/// </summary>
public sealed record PolylineTrayItem(int Number, string Label, ScPolyline Entity);
