/*
 * Immutable records describing a technical-description request. They hold lot, area and title
 * fields plus a read-only list of line records whose fields match TitleLineData. Every property is
 * init-only and each string defaults to empty.
 */
using System;
using System.Collections.Generic;

namespace GalriNor.App.Models.Survey;

public sealed record TitleTechDescLineRequest
{
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Ns { get; init; } = string.Empty;
    public string Degrees { get; init; } = string.Empty;
    public string Minutes { get; init; } = string.Empty;
    public string Ew { get; init; } = string.Empty;
    public string Distance { get; init; } = string.Empty;
    public double FromY { get; init; }
    public double FromX { get; init; }
    public double ToY { get; init; }
    public double ToX { get; init; }
    public string Adjoining { get; init; } = string.Empty;
}

public sealed record TitleTechDescRequest
{
    public string SelectedLotNumber { get; init; } = string.Empty;
    public double Area { get; init; }
    public string OctNo { get; init; } = string.Empty;
    public string Owner { get; init; } = string.Empty;
    public string DateOct { get; init; } = string.Empty;
    /// <summary>
    /// This defaults to a shared empty array, so an unset Lines yields zero rows instead of null,
    /// and IReadOnlyList offers no way to add rows afterwards.
    /// </summary>
    public IReadOnlyList<TitleTechDescLineRequest> Lines { get; init; } = Array.Empty<TitleTechDescLineRequest>();
}
