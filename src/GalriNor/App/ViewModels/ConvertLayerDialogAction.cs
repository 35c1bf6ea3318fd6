namespace GalriNor.App.ViewModels;

public enum ConvertLayerDialogAction
{
    Convert,
    Cancel
}
