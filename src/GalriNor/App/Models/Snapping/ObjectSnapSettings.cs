/*
 * Wraps an OsnapSettings instance, created fresh for each new settings object.
 */
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Models.Snapping;

public sealed class ObjectSnapSettings
{
    public OsnapSettings Osnap { get; set; } = new OsnapSettings();
}
