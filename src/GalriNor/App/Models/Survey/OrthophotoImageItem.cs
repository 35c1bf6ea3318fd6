/*
 * Holds one picked PNG's path together with its orthophoto metadata, and shows only the bare file
 * name when the item is listed.
 */
using System.IO;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Запись в списке выбранных PNG-ортофотосхем.
/// </summary>
public sealed class OrthophotoImageItem
{
    public OrthophotoImageItem(string filePath, OrthophotoMetadata metadata)
    {
        FilePath = filePath;
        Metadata = metadata;
    }

    public string FilePath { get; }

    public OrthophotoMetadata Metadata { get; }

    /// <summary>
    /// Computed from FilePath on every read, without any directory part.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);

    public override string ToString() => FileName;
}
