namespace GalriNor.App.Services.Setout;

/// <summary>
/// Section name and meta keys of the setout-point export record in the drawing's sidecar data.
/// </summary>
public static class SetoutExportSidecarService
{
    public const string ExportSetoutPointsSectionName = "ExportSetoutPoints";
    public const string MetaProviderKey = "meta:provider";
    public const string MetaProviderValue = "ExportSetoutPoints";
    public const string MetaSchemaKey = "meta:schema";
    public const string MetaSchemaVersionKey = "meta:schemaVersion";
    public const string MetaSchemaVersionValue = "1";
    public const string MetaContractVersionKey = "meta:contractVersion";
    public const string MetaContractVersionValue = "1";
    public const string MetaProducerModuleKey = "meta:producerModule";
    public const string MetaProducerModuleValue = "SeltaNo.Desktop";
}
