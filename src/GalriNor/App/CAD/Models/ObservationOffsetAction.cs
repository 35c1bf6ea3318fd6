namespace GalriNor.App.CAD.Models;

/// <summary>
/// What the traverse editor does with an observation offset.
/// </summary>
public enum ObservationOffsetAction
{
    NoAction = 0,
}
