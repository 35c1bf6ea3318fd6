/*
 * Two records with the same positional shape pair a ScBlockReference with its point number,
 * coordinates, elevation, description and group; as distinct record types, equal-valued instances
 * of one never equal the other.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Models.Survey;

public sealed record ImportedPointRecord(
    ScBlockReference Entity,
    string PointNumber,
    double Easting,
    double Northing,
    double Elevation,
    string Description,
    string PointGroup);

public sealed record PointListEditedEntry(
    ScBlockReference Entity,
    string PointNumber,
    double Easting,
    double Northing,
    double Elevation,
    string Description,
    string PointGroup);
