namespace GalriNor.App.ViewModels;

/// <summary>
/// What the host does with a boundary technical-description request from the workflow: show the
/// boundary dialog (the default), apply the boundary without the dialog, or clear the boundary
/// data from the drawing.
/// </summary>
public enum OneProcessWorkflowBoundaryTdAction
{
    ShowDialog,
    CreateTechDescBoundary,
    ClearBoundary
}
