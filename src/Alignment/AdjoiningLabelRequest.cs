using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace Alignment
{
    /// <summary>
    /// One adjoining label to place: its text, the boundary line it names, the layer it came from,
    /// the XData it already carries and a rotation the user fixed, if any.
    /// </summary>
    public sealed record AdjoiningLabelRequest(
        string Label,
        ScPoint Start,
        ScPoint End,
        string SourceLayer,
        CadXData? XData,
        double? RotationOverrideDegrees);
}
