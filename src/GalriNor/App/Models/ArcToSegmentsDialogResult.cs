namespace GalriNor.App.Models;

/// <summary>Результат диалога Arc to Segments.</summary>
public sealed record ArcToSegmentsDialogResult(ArcToSegmentsOptions Options);
