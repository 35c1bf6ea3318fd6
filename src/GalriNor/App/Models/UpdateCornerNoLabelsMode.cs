/*
 * Lists the scopes for UpdateCornerNoLabels, from the boundary up to all labels.
 */
namespace GalriNor.App.Models;

public enum UpdateCornerNoLabelsMode
{
    Boundary,
    DescriptionOnly,
    ParcelNumberOnly,
    CurrentLayer,
    SelectedObjects,
    AllLabels
}
