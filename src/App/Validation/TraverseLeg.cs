/*
 * One traverse leg, stored as text: endpoints, bearing parts, distance, local coordinates, and
 * adjoining lot, block and plan.
 */
using System.Runtime.CompilerServices;

namespace App.Validation;

public sealed record class TraverseLeg
(
    string StartPoint,
    string EndPoint,
    string NorthSouth,
    string Degree,
    string Minutes,
    string EastWest,
    string Distance,
    string LocalNorthing,
    string LocalEasting,
    string AdjoiningDirection,
    string LotNo,
    string BlockNo,
    string PlanNo
);
