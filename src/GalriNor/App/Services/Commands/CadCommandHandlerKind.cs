namespace GalriNor.App.Services.Commands;

public enum CadCommandHandlerKind
{
    /// <summary>Run by the IAppCommand handler registered under the command's name, awaited.</summary>
    LegacyPlaceholder,
    /// <summary>Started as a drawing command in the CAD command manager.</summary>
    Native,
    /// <summary>Passed on as a view command (ViewCommand, or the name when none is set).</summary>
    FdToolsPlaceholder,
    /// <summary>Not run; reported as not available.</summary>
    FdToolsFallback
}
