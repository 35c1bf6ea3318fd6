/*
 * Dialog result pairing the edited list of text styles with the name of the current style.
 */
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Models;

public sealed record TextStyleDialogResult(
    IReadOnlyList<CadTextStyle> Styles,
    string CurrentStyleName);
