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
    public int ExportVersion { get; set; }

    public CadNodSidecarData NamedObjectDictionary { get; set; } = new();

    public Dictionary<string, object?> SeltaNoData { get; set; } = new();

    public List<string> RegisteredApplications { get; set; } = [CadCompletion.Constants.CadExtensionData.RegisteredAppName];

    public Dictionary<string, object?> AppMetadata { get; set; } = new();

    public bool HasData => NamedObjectDictionary.HasData || SeltaNoData.Count > 0 || AppMetadata.Count > 0;
}
