/*
 * Declares the area labelling modes and the actions the area label dialog can return. Simple and
 * Select come first, so they are the default values.
 */
namespace GalriNor.App.Models;

public enum LabelAreaMode
{
    Simple,
    Detailed,
    DetailedActual,
    CoveredByAreas,
    Area,
    Converted,
    Manual,
    ManualPoint,
    MotherLots,
    ReferenceHectares,
    RegularParcels,
    ResultantLots,
    RoadsAlleys,
    XdArea,
    XdStories
}

public enum LabelAreaDialogAction
{
    Select,
    Cancel,
    Migrate,
    Back,
    AlignWithSelectedBoundaryLine,
    Apply,
    Corners,
    Manage,
    PickCorners,
    Polyline,
    SelectPolylines
}
