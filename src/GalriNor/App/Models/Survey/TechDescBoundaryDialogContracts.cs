/*
 * Holds the immutable data that goes into and out of a boundary-entry dialog. A load state
 * supplies the lot list, the initial selection, the flag, the area, the lines and a status
 * message. The dialog hands back a result that pairs an action with a request built from the same
 * fields.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

public sealed record TechDescBoundaryRequest
{
    /// <summary>
    /// Strings and the line list start empty, so an object initializer that leaves them out never
    /// produces nulls.
    /// </summary>
    public TechDescBoundaryRequest()
    {
        SelectedLotNumber = string.Empty;
        Lines = Array.Empty<TechDescBoundaryLineRequest>();
    }

    public string SelectedLotNumber { get; init; }

    public bool ApplyConformance { get; init; }

    public double Area { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two requests whose lines match element
    /// by element are still unequal.
    /// </summary>
    public IReadOnlyList<TechDescBoundaryLineRequest> Lines { get; init; }
}

public sealed record TechDescBoundaryLineRequest
{
    /// <summary>
    /// Every text field starts empty rather than null. Direction and distance stay raw text, so
    /// parsing falls to consumers.
    /// </summary>
    public TechDescBoundaryLineRequest()
    {
        From = string.Empty;
        To = string.Empty;
        Ns = string.Empty;
        Degrees = string.Empty;
        Minutes = string.Empty;
        Ew = string.Empty;
        Distance = string.Empty;
        Adjoining = string.Empty;
    }

    public string From { get; init; }

    public string To { get; init; }

    public string Ns { get; init; }

    public string Degrees { get; init; }

    public string Minutes { get; init; }

    public string Ew { get; init; }

    public string Distance { get; init; }

    /// <summary>
    /// The coordinate fields default to zero when an initializer omits them.
    /// </summary>
    public double FromY { get; init; }

    public double FromX { get; init; }

    public double ToY { get; init; }

    public double ToX { get; init; }

    public string Adjoining { get; init; }
}

public sealed record TechDescBoundaryDialogResult(
    TechDescBoundaryDialogAction Action,
    TechDescBoundaryRequest Request);

/// <summary>
/// Unlike the request, this also carries the selectable lot numbers and a status message.
/// </summary>
public sealed record TechDescBoundaryLoadState(
    IReadOnlyList<string> LotNumbers,
    string SelectedLotNumber,
    bool ApplyConformance,
    double Area,
    IReadOnlyList<TechDescBoundaryLineRequest> Lines,
    string StatusMessage);
