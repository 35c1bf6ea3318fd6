/*
 * Holds counters of XData items, registered applications, named-object-dictionary records and
 * foreign entries written during an export, plus whether a metadata carrier was used.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Collections;
using ACadSharp.Tables;

namespace CadImport;

internal sealed class ExportStatistics
{
    public int ExportedXDataCount { get; set; }

    public int ExportedRegisteredAppCount { get; set; }

    public int ExportedNodXRecordCount { get; set; }

    public int ForeignNodEntriesExported { get; set; }

    public bool MetadataCarrierUsed { get; set; }

    public int SkippedMetadataCount { get; set; }
}
