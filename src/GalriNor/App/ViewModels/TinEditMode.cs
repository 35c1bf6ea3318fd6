/*
 * Lists the edits that can be made to a TIN. Clear2 is the default.
 */
using GalriNor.App.Models.Properties;

namespace GalriNor.App.ViewModels;

public enum TinEditMode
{
    Clear2,
    FlipEdge,
    DeleteEdge,
    DeleteTriangle,
    AddEdge
}
