namespace GalriNor.App.ViewModels;

public enum OneProcessWorkflowBoundaryTdAction
{
    Plot,
    Window,
    Cancel,
    Load,
    Preview,
    Apply
}
