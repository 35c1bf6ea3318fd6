/*
 * Immutable per-command settings; by default existing references are cleaned, a scale bar is
 * inserted, and no saved plot scale is required.
 */
namespace TiePoints;

public sealed record CommandOptions(
    string CommandName,
    string WorkflowNodeName,
    string Description,
    string ResultPrefix,
    string UndoActionName,
    bool CleanupExistingReferences = true,
    bool RequireSavedPlotScale = false,
    bool InsertScaleBar = true);
