/*
 * Immutable record wrapping the one boundary vertex mode that the dialog returns.
 */
namespace GalriNor.App.Models;

public sealed record ModifyBoundaryVertexModeDialogResult(
    ModifyBoundaryVertexMode Mode);
