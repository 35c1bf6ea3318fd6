/*
 * Holds a saved project: a format tag and version, the CAD drawing, a free-form settings map, and
 * creation and modification timestamps. Every member is initialised, so a new instance is already
 * complete.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Models;

public sealed class SeltaNoProjectFile
{
    public string Format { get; set; } = "JianCeTu.Desktop.Project";

    public int Version { get; set; } = 1;

    public CadDrawingDocument Drawing { get; set; } = new();

    public Dictionary<string, object?> Settings { get; set; } = new();

    public SeltaNoProjectMetadata Metadata { get; set; } = new();
}

public sealed class SeltaNoProjectMetadata
{
    /// <summary>
    /// Each timestamp reads the clock separately when the object is built, so ModifiedUtc can come
    /// a tick after CreatedUtc. Nothing in this class updates either value later.
    /// </summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset ModifiedUtc { get; set; } = DateTimeOffset.UtcNow;
}
