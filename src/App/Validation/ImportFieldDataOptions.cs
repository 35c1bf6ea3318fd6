/*
 * Immutable choices for one field-data import; the trailing sidecar data defaults to null when
 * omitted.
 */
namespace App.Validation;

using GalriNor.App.CAD.Models;

public sealed record ImportFieldDataOptions(
    string FilePath,
    string Format,
    double TextHeight,
    FieldDataObjectType ObjectType,
    short PointColorIndex,
    bool Is3D,
    bool CreateLineworks,
    int DecimalPlaces,
    CadNodSidecarData? NodData = null);
