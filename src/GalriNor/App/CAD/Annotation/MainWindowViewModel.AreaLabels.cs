namespace GalriNor.App.CAD.Annotation;

/// <summary>
/// Positional record giving value equality and init-only Success, Message and Count properties.
/// </summary>
public sealed record AreaLabelOperationResult(bool Success, string Message, int Count);
