/*
 * Plain data shapes for a saved sketchpad: the document, its layers and its items, each with
 * public settable properties and defaults. These mirror CanvasItem and CanvasLayer, but store Ids
 * and the stroke kind as strings.
 */
using System.Text.Json.Serialization;
using Localization;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Sketching;

public sealed class SketchpadDocument
{
    public int Version { get; set; } = 1;
    public string CoordinateMode { get; set; } = StringTable.dhs();
    public List<SketchItemDocument> Items { get; set; } = [];
    public List<SketchLayerDocument> Layers { get; set; } = [];
}

public sealed class SketchLayerDocument
{
    /// <summary>
    /// Stored as a Guid string. Each new instance gets a fresh value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = StringTable.HN();
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public int ZOrder { get; set; }
}

public sealed class SketchItemDocument
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Type { get; set; } = StringTable.dEn();
    public string GroupName { get; set; } = StringTable.dEN();
    public List<ScPoint> Points { get; set; } = [];
    public string Color { get; set; } = StringTable.cXG();
    public float Thickness { get; set; } = 3f;
    public float Opacity { get; set; } = 1f;
    public float TextHeight { get; set; } = 2.5f;
    public string Style { get; set; } = StringTable.BaW();
    public bool IsFilled { get; set; }
    /// <summary>
    /// Held as text here, while StrokeItem holds a SketchStrokeKind.
    /// </summary>
    public string StrokeKind { get; set; } = StringTable.BAh();
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string NoteText { get; set; }
    public bool IsHighlighter { get; set; }
    public bool IsHandwriting { get; set; }
    /// <summary>
    /// Defaults to the all-zero Guid in string form.
    /// </summary>
    public string LayerId { get; set; } = Guid.Empty.ToString();
}
