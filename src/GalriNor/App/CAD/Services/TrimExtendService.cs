/*
 * Defines mutable trim/extend options and an immutable result record with failure and success
 * factories.
 */
#nullable enable
using Geometry;

namespace GalriNor.App.CAD.Services;

public sealed class TrimExtendSettings
{
    public TrimExtendMode Mode { get; set; }
    public TrimExtendProjection Projection { get; set; } = TrimExtendProjection.KeepLocal;
    public TrimEdgeExtendMode Edge { get; set; }
    public bool EraseWhenNoCuttingEdge { get; set; }
}

public sealed record TrimExtendResult(bool Success, bool Changed, string Message)
{
    public static TrimExtendResult Fail(string message) => new(false, false, message);
    /// <summary>
    /// Succeed always sets Changed to true, so a success that changes nothing must call the
    /// constructor directly.
    /// </summary>
    public static TrimExtendResult Succeed(string message) => new(true, true, message);
}
