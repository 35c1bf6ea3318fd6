/*
 * Carries the metadata kept with a CAD drawing: an export version, named-object-dictionary sidecar
 * data, two string-keyed value maps and the registered application names. It also holds the string
 * constants for dictionary, record, layer and prefix names and for the kinds of opaque values
 * preserved from foreign objects. HasData tells whether any of the three data parts has content.
 */
using System.Collections.Generic;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.CAD.Services;

internal sealed class SeltaNoCadMetadataPayload
{
    // Names shared by the DWG/DXF writer and reader; the root dictionary, its record and the
    // application are the ones CadImport.SeltaNoCadConstants writes.
    public const string AppName = CadImport.SeltaNoCadConstants.AppName;
    public const string NodRootDictionaryName = CadImport.SeltaNoCadConstants.SeltaNoCadMedataDictionaryName;
    public const string NodXRecordName = CadImport.SeltaNoCadConstants.SeltaNoCadMedataEntryName;
    public const string MetadataCarrierLayerName = "SeltaNoMetadataCarrier";
    public const string PayloadRecordKind = "SeltaNoMetadataPayload";
    public const string OpaqueNodDictionaryName = "SeltaNoOpaqueNod";
    /// <summary>
    /// The nested prefix begins with this prefix, so a StartsWith test against this one also
    /// matches nested entry names.
    /// </summary>
    public const string OpaqueNodEntryPrefix = "SELTANO_OPAQUE_";
    public const string OpaqueNodNestedEntryPrefix = "SELTANO_OPAQUE_NESTED_";

    // Kinds of the opaque entries and values kept from foreign drawing objects.
    public const string OpaqueXRecordKind = "XRecord";
    public const string OpaqueDictionaryKind = "Dictionary";
    public const string OpaqueDictionaryVariableKind = "DictionaryVariable";
    public const string OpaqueUnpreservedKind = "Unpreserved";
    public const string OpaqueNullKind = "Null";
    public const string OpaqueStringKind = "String";
    public const string OpaqueBoolKind = "Bool";
    public const string OpaqueInt16Kind = "Int16";
    public const string OpaqueInt32Kind = "Int32";
    public const string OpaqueInt64Kind = "Int64";
    public const string OpaqueUInt64Kind = "UInt64";
    public const string OpaqueFloatKind = "Float";
    public const string OpaqueDoubleKind = "Double";
    public const string OpaqueBinaryKind = "Binary";
    public const string OpaquePoint3DKind = "Point3D";
    public const string OpaquePoint2DKind = "Point2D";
    public const string OpaqueToStringKind = "ToString";

    // Metadata record text of boolean values, the same as the JSON literals.
    public const string BooleanTrue = "true";
    public const string BooleanFalse = "false";

    public int ExportVersion { get; set; }

    /// <summary>
    /// Initialised non-null because HasData reads its HasData directly.
    /// </summary>
    public CadNodSidecarData NamedObjectDictionary { get; set; } = new();

    public Dictionary<string, object?> SeltaNoData { get; set; } = new();

    /// <summary>
    /// Starts holding AppName, so a default payload already lists the application, while assigning
    /// a new list replaces that entry.
    /// </summary>
    public List<string> RegisteredApplications { get; set; } = [AppName];

    public Dictionary<string, object?> AppMetadata { get; set; } = new();

    /// <summary>
    /// ExportVersion and RegisteredApplications are ignored here, so a payload with version 3 and
    /// only the default AppName entry reports false.
    /// </summary>
    public bool HasData => NamedObjectDictionary.HasData || SeltaNoData.Count > 0 || AppMetadata.Count > 0;
}
