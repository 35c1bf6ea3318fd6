/*
 * Lists the ways corner labels can be picked for an operation.
 */
namespace GalriNor.App.Models;

public enum CornerLabelSelectionMode
{
    Nearest,
    AllAttachedLabels,
    ExistingEditableLabels,
    SourcePolylineLabels
}
