namespace GalriNor.App.Services.Commands;

public enum CadCommandHandlerKind
{
    DirectAction,
    AsyncTask,
    Picker,
    RecentTarget
}
